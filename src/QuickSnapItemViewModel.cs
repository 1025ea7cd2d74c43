/*
 * An empty view-model type with only a parameterless constructor.
 */
using Efk.Common.Wpf;

namespace ProgramPicker {
    public class QuickSnapItemViewModel {
        public QuickSnapItemViewModel() {
        }
    }
}
