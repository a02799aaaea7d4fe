/*
 * Adds an empty public constructor to the generated settings class.
 */
namespace IxdaTix.Properties
{
    internal sealed partial class Settings
    {

        public Settings()
        {
        }
    }
}
