/*
 * Sets up the guest-side markup controls in code. Each SetUp method takes an element that is
 * already built and gives it a name, a backing field, event handlers, resource styles or brushes,
 * and automation properties. BindToViewModel wires element properties one way to properties under
 * the window's ViewModel, so visibility, hit testing and status text follow view-model state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App;

public sealed partial class MainWindow
{
    private void SetUpLeaveMarkupButton(Button button)
    {
        // Column index 2 is the third column of the parent grid.
        Grid.SetColumn(button, 2);
        button.Click += LeaveMarkupButton_Click;
        AutomationProperties.SetAutomationId(button, "LeaveMarkupButton");
    }

    private void SetUpGuestInPanel(StackPanel panel)
    {
        BindToViewModel(panel, UIElement.VisibilityProperty, "ViewModel.IsGuestIn");
    }

    private void SetUpGuestImage(Image image)
    {
        image.Name = "GuestImage";
        // The field is only assigned here, so it stays null until this method has run.
        GuestImage = image;
        BindToViewModel(image, UIElement.OpacityProperty, "ViewModel.IsGuestEnded");
        // The Raw view keeps the image out of the control and content views that screen readers
        // usually browse.
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
    }

    private void SetUpGuestInk(Canvas canvas)
    {
        canvas.Name = "GuestInk";
        GuestInk = canvas;
        // Hit testing follows IsGuestIn, so the canvas gets pointer input only while that value is
        // true.
        BindToViewModel(canvas, UIElement.IsHitTestVisibleProperty, "ViewModel.IsGuestIn");
        canvas.PointerPressed += GuestInk_PointerPressed;
        canvas.PointerMoved += GuestInk_PointerMoved;
        canvas.PointerReleased += GuestInk_PointerReleased;
        // Canceled, capture-lost and exited events are wired as well, so every way a drag can end
        // reaches a handler.
        canvas.PointerCanceled += GuestInk_PointerCanceled;
        canvas.PointerCaptureLost += GuestInk_PointerCaptureLost;
        canvas.PointerExited += GuestInk_PointerExited;
        AutomationProperties.SetName(canvas, "The Host's screen: drag to draw on it");
    }

    private void SetUpGuestTyping(TextBox textBox)
    {
        textBox.Name = "GuestTyping";
        GuestTyping = textBox;
        textBox.KeyDown += GuestTyping_KeyDown;
        textBox.LostFocus += GuestTyping_LostFocus;
        AutomationProperties.SetName(textBox, "Text to add");
    }

    private void SetUpGuestStatusText(TextBlock textBlock)
    {
        BindToViewModel(textBlock, TextBlock.TextProperty, "ViewModel.GuestStatus");
        BindToViewModel(textBlock, UIElement.VisibilityProperty, "ViewModel.IsGuestEnded");
        // The hard cast throws InvalidCastException if the resource is not a Brush.
        textBlock.Foreground = (Brush)FindResource("SkinText");
    }

    private void SetUpGuestStage(Grid grid)
    {
        grid.Name = "GuestStage";
        GuestStage = grid;
        grid.Background = (Brush)FindResource("SkinSurface");
    }

    private void SetUpGuestStageHost(Grid grid)
    {
        grid.Name = "GuestStageHost";
        GuestStageHost = grid;
        // Row 1 is the grid's second row.
        Grid.SetRow(grid, 1);
        grid.SizeChanged += GuestStageHost_SizeChanged;
    }

    private void SetUpGuestView(Grid grid)
    {
        grid.Name = "GuestView";
        GuestView = grid;
        BindToViewModel(grid, UIElement.VisibilityProperty, "ViewModel.IsGuestViewShown");
    }

    private void SetUpGuestViewSlot(Grid grid)
    {
        grid.Name = "GuestViewSlot";
        GuestViewSlot = grid;
    }

    private void SetUpNextTextCard(Border border)
    {
        border.Style = (Style)FindResource("CardStyle");
    }

    private void SetUpNextTextHeader(TextBlock textBlock)
    {
        textBlock.Style = (Style)FindResource("SectionHeaderStyle");
    }

    private void SetUpNextTextCaption(TextBlock textBlock)
    {
        textBlock.Style = (Style)FindResource("MutedCaptionStyle");
    }

    private void SetUpNextTextStatus(TextBlock textBlock)
    {
        BindToViewModel(textBlock, TextBlock.TextProperty, "ViewModel.NextTextStatus");
        textBlock.Foreground = (Brush)FindResource("SkinText");
        AutomationProperties.SetAutomationId(textBlock, "NextTextStatus");
        // With a Polite live setting, assistive technology announces changes to this text after
        // the speech already in progress.
        AutomationProperties.SetLiveSetting(textBlock, AutomationLiveSetting.Polite);
    }

    private void BindToViewModel(FrameworkElement target, DependencyProperty property, string path)
    {
        // With the window as Source, a path such as "ViewModel.IsGuestIn" reads this.ViewModel and
        // then its IsGuestIn. OneWay means changes flow only from the source to the element, never
        // back.
        target.SetBinding(property, new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay
        });
    }
}
