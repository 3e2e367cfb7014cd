/*
 * Holds an empty view model with only a parameterless constructor.
 */
namespace VDAValidationTool.ViewModels
{
    class RP1210ConnectionViewModel
    {
        public RP1210ConnectionViewModel()
        {

        }
    }
}
