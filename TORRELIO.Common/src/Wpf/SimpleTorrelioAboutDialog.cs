using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace TORRELIO.Common.Wpf
{
    /// <summary>
    /// A plain modal About window showing the product, version and copyright of an assembly.
    /// </summary>
    public class SimpleTorrelioAboutDialog : Window
    {
        /// <summary>
        /// Builds the window for <paramref name="assembly"/>, owned by <paramref name="owner"/>
        /// when one is given. Show it with ShowDialog.
        /// </summary>
        public SimpleTorrelioAboutDialog(Window owner, Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            // Either attribute may be absent, which leaves null; a missing product makes the title
            // just "About ".
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Title = "About " + product;
            // The window takes its size from the panel, whose margin and minimum width bound the
            // layout.
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // Setting both IsDefault and IsCancel lets Enter and Escape press OK, and its click
            // closes the window.
            var okButton = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 75, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            okButton.Click += (sender, e) => Close();

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 260 };
            panel.Children.Add(new TextBlock { Text = product, FontWeight = FontWeights.Bold, FontSize = 16 });
            panel.Children.Add(new TextBlock { Text = "Version " + assembly.GetName().Version, Margin = new Thickness(0, 8, 0, 0) });
            if (!string.IsNullOrEmpty(copyright))
                panel.Children.Add(new TextBlock { Text = copyright, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(okButton);
            Content = panel;
        }
    }
}
