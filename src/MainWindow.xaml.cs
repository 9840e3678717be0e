using Pungent_Palettes.Models;
using Pungent_Palettes.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace Pungent_Palettes
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm = new MainViewModel();
        private Point _dragStart;
        private ColorSwatch? _dragSwatch;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;
        }

        // The viewport is the whole content, toolbar included, as RecalcSwatchSize expects.
        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _vm.UpdateViewport(e.NewSize.Width, e.NewSize.Height);
            _vm.IsVertical = e.NewSize.Height > e.NewSize.Width;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Keys that type text stay the text box's own; Ctrl+Z there is left to the box by
            // UndoCmd's CanExecute.
            ICommand? cmd = e.Key switch
            {
                Key.Space or Key.Up or Key.Down or Key.OemQuestion when _vm.IsTextEditing() => null,
                Key.Space => _vm.GenerateCmd,
                Key.Up => _vm.AddOneCmd,
                Key.Down => _vm.RemoveOneCmd,
                Key.Z when ctrl && shift => _vm.RedoCmd,
                Key.Z when ctrl => _vm.UndoCmd,
                Key.Y when ctrl => _vm.RedoCmd,
                Key.S when ctrl => _vm.ToggleSavePopupCmd,
                Key.OemQuestion when shift => _vm.OpenTutorialCmd,
                _ => null
            };
            if (cmd?.CanExecute(null) == true)
            {
                cmd.Execute(null);
                e.Handled = true;
            }
        }

        // Buttons and the hex field handle their own presses, so only a press on the swatch
        // itself can start a drag.
        private void Swatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(this);
            _dragSwatch = ((FrameworkElement)sender).DataContext as ColorSwatch;
        }

        private void Swatch_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) _dragSwatch = null;
            if (_dragSwatch is null) return;
            var moved = e.GetPosition(this) - _dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var dragged = _dragSwatch;
            _dragSwatch = null;
            DragDrop.DoDragDrop((DependencyObject)sender, dragged, DragDropEffects.Move);
        }

        // The dragged swatch takes the place of the one it is dropped on.
        private void Swatch_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(ColorSwatch)) is not ColorSwatch dragged
                || ((FrameworkElement)sender).DataContext is not ColorSwatch target) return;
            int from = _vm.Current.IndexOf(dragged), to = _vm.Current.IndexOf(target);
            if (from >= 0 && to >= 0 && from != to) _vm.Current.Move(from, to);
        }
    }
}
