/*
 * Hosts the main window, whose data context must already be a MainWindowViewModel when the
 * constructor runs, because it is cast and used right after InitializeComponent. The view hands
 * its SourceInitialized and Closing events to that view model and binds its status bar text to the
 * view model's StatusBarText. It also works out a margin from the system frame metrics for the
 * maximized state and chooses a window style once it has loaded. Size changes are sent back to the
 * view model as whole pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Torrelio.IPConfig.ViewModel;

namespace Torrelio.IPConfig.View
{
    /// <summary>
    /// Interaction logic for MainWindowView.xaml
    /// </summary>
    public partial class MainWindowView
    {
        /// <summary>
        /// The default is an empty string, so the status bar shows no text until the binding
        /// supplies a value.
        /// </summary>
        public static readonly DependencyProperty StatusBarTextProperty =
            DependencyProperty.Register("StatusBarText", typeof(string), typeof(MainWindowView), new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// These are keys into the window's own Resources; MainWindow_Loaded uses one of them
        /// depending on whether glass is enabled.
        /// </summary>
        private const string AeroMainWindowStyleName = "AeroMainWindowStyle";
        private const string NonAeroMainWindowStyleName = "NonAeroMainWindowStyle";

        public string StatusBarText
        {
            get { return (string) GetValue(StatusBarTextProperty); }
            set { SetValue(StatusBarTextProperty, value); }
        }

        public Thickness MaximizedResizeBorderThickness { get; private set; }

        /// <summary>
        /// Computed once in the constructor from SystemParameters and not recomputed afterwards.
        /// </summary>
        public Thickness MaximizedClientAreaMargin { get; private set; }

        public MainWindowView()
        {
            InitializeComponent();

            var viewModel = (MainWindowViewModel)DataContext;
            SourceInitialized += viewModel.View_SourceInitialized;
            Closing += viewModel.View_WindowClosing;
            // The status bar shows this window property, which follows the view model's text.
            SetBinding(StatusBarTextProperty, new Binding(nameof(MainWindowViewModel.StatusBarText)));

            // The left and right edges add the frame thickness and the vertical border width,
            // while the top and bottom use the horizontal border height. The top edge also
            // subtracts CaptionHeight and BorderWidth, so it can come out smaller than the bottom
            // edge.
            var resizeBorderThicknessVertical =
                SystemParameters.WindowNonClientFrameThickness.Left +
                SystemParameters.FixedFrameVerticalBorderWidth;
            var resizeBorderThicknessHorizontal =
                SystemParameters.WindowNonClientFrameThickness.Top +
                SystemParameters.FixedFrameHorizontalBorderHeight;
            MaximizedClientAreaMargin = new Thickness(
                resizeBorderThicknessVertical,
                resizeBorderThicknessHorizontal
                - SystemParameters.CaptionHeight
                - SystemParameters.BorderWidth,
                SystemParameters.WindowNonClientFrameThickness.Right +
                SystemParameters.FixedFrameVerticalBorderWidth,
                SystemParameters.WindowNonClientFrameThickness.Bottom +
                SystemParameters.FixedFrameHorizontalBorderHeight);

            // The style is set when the window loads rather than here, so the glass check runs at
            // load time.
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Style =
                (Style)Resources[
                    SystemParameters.IsGlassEnabled
                        ? AeroMainWindowStyleName
                        : NonAeroMainWindowStyleName
                ];
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest even integer: a width of 600.5 becomes 600 and
        /// 601.5 becomes 602. A NaN dimension is skipped, which leaves the previous value in the
        /// view model.
        /// </summary>
        private void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            var viewModel = (MainWindowViewModel)DataContext;
            if(!double.IsNaN(e.NewSize.Width))
                viewModel.WindowWidth = System.Convert.ToInt32(e.NewSize.Width);
            if (!double.IsNaN(e.NewSize.Height))
                viewModel.WindowHeight = System.Convert.ToInt32(e.NewSize.Height);
        }
    }
}
