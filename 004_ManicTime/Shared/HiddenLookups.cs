/*
 * Lookups behind which the code keeps its own strings and numbers. Each hands back the id it was
 * given (as text, or as the number); the hidden values themselves are not part of this source.
 */
public static class StringTable
{
    public static string GetString(int id) => id.ToString();

    public static string Get(int id) => GetString(id);
}

public static class StringResources
{
    public static string GetString(int id) => StringTable.GetString(id);
}

public static class ResourceArrays
{
    public static int GetInt(int id) => id;
}

public static class IntConstants
{
    public static int Get(int id) => id;

    public static int Value(int id) => Get(id);
}
