/*
 * Mutable timesheet rounding settings: an EnableRounding flag, an integer precision, a
 * RoundingOption from the shared timesheet namespace, and a NeverRoundToZero flag. The setters
 * store values without checks, so a zero or negative precision is accepted here. Every value
 * starts at its default, so rounding is off and the option holds the enum's zero value until set.
 */
using Finkit.ManicTime.Shared.TimeSheet;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceRoundViewSave
    {
        private bool enableRounding;

        private int roundingPrecision;

        private RoundingOption roundingOption;

        private bool neverRoundToZero;

        public bool EnableRounding
        {
            get
            {
                return enableRounding;
            }
            set
            {
                enableRounding = value;
            }
        }

        public int RoundingPrecision
        {
            get
            {
                return roundingPrecision;
            }
            set
            {
                roundingPrecision = value;
            }
        }

        public RoundingOption RoundingOption
        {
            get
            {
                return roundingOption;
            }
            set
            {
                roundingOption = value;
            }
        }

        public bool NeverRoundToZero
        {
            get
            {
                return neverRoundToZero;
            }
            set
            {
                neverRoundToZero = value;
            }
        }
    }
}
