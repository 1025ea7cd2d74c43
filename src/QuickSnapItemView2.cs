/*
 * A display-only variant of the tile. It exposes the key of its bound QuickSnapItem but raises no
 * selection event.
 */
namespace ProgramPicker {
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    
    
    /// <summary>
    /// QuickSnapItemView2
    /// </summary>
    public partial class QuickSnapItemView2 : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        public System.Windows.Input.Key Key {
            get {
                // As in the other tile, this fails if DataContext is not a QuickSnapItem.
                return ((QuickSnapItem)this.DataContext).Key;
            }
        }
        
        public QuickSnapItemView2() {
            this.InitializeComponent();
        }
    }
}
