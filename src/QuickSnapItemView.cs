/*
 * A tile control that raises Selected when the mouse is pressed on it or when code calls Select.
 * Its Key comes from the QuickSnapItem bound as its DataContext.
 */
namespace ProgramPicker {
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    
    
    /// <summary>
    /// QuickSnapItemView
    /// </summary>
    public partial class QuickSnapItemView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        public event System.EventHandler Selected;
        public System.Windows.Input.Key Key {
            get {
                // DataContext is cast directly, so reading Key fails unless a QuickSnapItem is
                // bound.
                return ((QuickSnapItem)this.DataContext).Key;
            }
        }
        
        public QuickSnapItemView() {
            this.InitializeComponent();
        }
        
        protected virtual void OnSelected() {
            // Checking for subscribers first means raising the event with none attached does
            // nothing.
            if (this.Selected is object)
                this.Selected(this, EventArgs.Empty);
        }
        
        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);
            this.OnSelected();
        }
        public void Select() => OnSelected();
    }
}
