/*
 * A movable dialog window whose title, body and button text are dependency properties, so XAML
 * bindings and callers can fill them before showing it. Each instance builds its own close command
 * bound to Close, and a left-button press on the window drags it.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Animation;
using H.NotifyIcon.Core;
using System.Windows.Threading;


namespace MelneVia.Page
{
    /// <summary>
    /// Interaction logic for PopUp.xaml
    /// </summary>
    public partial class PopUp : Window
    {
        
        /// <summary>
        /// Registered with an empty-string default, like BodyText and OkText below, so bindings
        /// read an empty string until a caller sets a value.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register("TitleText", typeof(string), typeof(PopUp), new PropertyMetadata(""));

        public static readonly DependencyProperty BodyTextProperty =
        DependencyProperty.Register("BodyText", typeof(string), typeof(PopUp), new PropertyMetadata(""));

        public static readonly DependencyProperty OkTextProperty =
        DependencyProperty.Register("OkText", typeof(string), typeof(PopUp), new PropertyMetadata(""));

        /// <summary>
        /// Has no default metadata, so the value stays null until the constructor assigns a
        /// command.
        /// </summary>
        public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(PopUp));

        public PopUp()
        {
            InitializeComponent();
            // Each window gets its own RoutedCommand, bound on the next line to Close, so a
            // control bound to CloseCommand closes only this popup.
            CloseCommand = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(CloseCommand, (_, __) => Close()));
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public string BodyText
        {
            get { return (string)GetValue(BodyTextProperty); }
            set { SetValue(BodyTextProperty, value); }
        }

        public string OkText
        {
            get { return (string)GetValue(OkTextProperty); }
            set { SetValue(OkTextProperty, value); }
        }

        public ICommand CloseCommand
        {
            get { return (ICommand)GetValue(CloseCommandProperty); }
            set { SetValue(CloseCommandProperty, value); }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove throws when the left button is not down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

    }
}
