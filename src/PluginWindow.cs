/*
 * Base of the plug-in's dialogs: position, size and font come from the X, Y,
 * window_width_percent, window_height_percent and font_size settings.
 */
using System.Windows;
using System.Windows.Controls;
using Resto.Front.Api.IxteTra.Properties;

namespace Resto.Front.Api.IxteTra
{
    public class PluginWindow : Window
    {
        public PluginWindow(string title)
        {
            Title = title;
            Topmost = true;
            // Manual placement makes WPF open the window at the Left and Top set below, rather
            // than at a position it computes.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Settings.Default.X;
            Top = Settings.Default.Y;
            // Size is a share of the primary screen, computed in double: a 1920-pixel width at 60
            // percent gives 1920 * 60 / 100 = 1152.
            Width = SystemParameters.PrimaryScreenWidth * Settings.Default.window_width_percent / 100;
            Height = SystemParameters.PrimaryScreenHeight * Settings.Default.window_height_percent / 100;
            FontSize = Settings.Default.font_size;
        }

        protected static Button CreateButton(string caption, RoutedEventHandler click)
        {
            var button = new Button { Content = caption, Margin = new Thickness(5), Padding = new Thickness(10, 5, 10, 5) };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// The buttons go into a right-aligned horizontal bar.
        /// </summary>
        protected void SetContent(UIElement main, params UIElement[] buttons)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in buttons)
            {
                bar.Children.Add(button);
            }

            var panel = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(bar, Dock.Bottom);
            // The bar is added first and docked to the bottom; main goes in last, so as the
            // DockPanel's last child it fills the remaining space.
            panel.Children.Add(bar);
            panel.Children.Add(main);
            Content = panel;
        }
    }
}
