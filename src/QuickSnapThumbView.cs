/*
 * A user control with no behavior of its own; its constructor only loads the content defined with
 * it.
 */
namespace ProgramPicker {
    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    
    public partial class QuickSnapThumbView : System.Windows.Controls.UserControl {
        public QuickSnapThumbView() {
            this.InitializeComponent();
        }
    }
}
