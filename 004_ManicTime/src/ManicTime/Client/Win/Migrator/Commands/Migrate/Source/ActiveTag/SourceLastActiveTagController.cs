/*
 * Mutable holder for one controller name, with a plain get/set property and no validation.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastActiveTagController
    {
        private string controllerName;

        public string ControllerName
        {
            get => controllerName;
            set => controllerName = value;
        }
    }
}
