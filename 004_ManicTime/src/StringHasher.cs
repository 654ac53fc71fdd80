/// <summary>
/// Computes a 32-bit FNV-1a hash over a string's UTF-16 characters; null returns 0, while an empty
/// string returns the offset basis.
/// </summary>
internal sealed class StringHasher
{
    internal static uint ComputeHash(string data)
    {
        uint hash = 0;

        if (data == null)
            return hash;

        hash = 2166136261u;

        for (var index = 0; index < data.Length; ++index)
        {
            hash = (data[index] ^ hash) * 16777619;
        }

        return hash;
    }
}
