/*
 * Builds a small WPF dialog in code that either activates or deactivates the licence, chosen once
 * by the constructor flag. In activate mode the dialog gets a serial text box. The button handler
 * checks the serial, calls IpsactiveHelper.CallIpsactive and shows the description of the returned
 * status in a wrapping text block. Deactivation sends an empty serial.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FileAccessNativeMessaging
{
    /// <summary>
    /// Window that activates or deactivates the licence through IpsactiveHelper and shows the
    /// description of the result.
    /// </summary>
    internal class ActivationWindow : Window
    {
        /// <summary>
        /// Fixed at construction; it decides both which controls exist and which path the click
        /// handler takes.
        /// </summary>
        private readonly bool isActivate;
        private readonly TextBox serialTextBox;
        private readonly TextBlock resultTextBlock;

        internal ActivationWindow(bool isActivate)
        {
            this.isActivate = isActivate;
            Title = isActivate ? "Licence activation" : "Licence deactivation";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(12) };
            if (isActivate)
            {
                panel.Children.Add(new Label { Content = "Serial number:" });
                // Only created in activate mode, so it stays null otherwise; the handler reads it
                // only when isActivate is true.
                serialTextBox = new TextBox { Width = 320 };
                panel.Children.Add(serialTextBox);
            }

            var button = new Button
            {
                Content = isActivate ? "Activate" : "Deactivate",
                Margin = new Thickness(0, 12, 0, 12),
                Padding = new Thickness(12, 4, 12, 4)
            };
            button.Click += OnButtonClick;
            panel.Children.Add(button);

            resultTextBlock = new TextBlock { MaxWidth = 320, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(resultTextBlock);
            Content = panel;
        }

        /// <summary>
        /// Calls the licensing tool and shows the description of its status.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Trimming makes a whitespace-only entry count as empty.
            var serial = isActivate ? serialTextBox.Text.Trim() : string.Empty;
            // For example, "   " trims to length 0, so the InvalidSerial description is shown and
            // the licensing tool is never called.
            if (isActivate && serial.Length == 0)
            {
                resultTextBlock.Text = Utils.GetEnumDescription(IpsactiveError.InvalidSerial);
                return;
            }

            // The attributes returned by the call are not used by this window.
            Dictionary<string, string> attributes;
            var status = IpsactiveHelper.CallIpsactive(serial, out attributes, isActivate);
            resultTextBlock.Text = Utils.GetEnumDescription(status);
        }
    }
}
