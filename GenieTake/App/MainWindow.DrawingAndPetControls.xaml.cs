/*
 * Builds, in code, the controls for drawing on the camera image and for the selected pet. Each
 * control is bound to a property of the window's view model through ViewModelBinding with a path
 * beginning "ViewModel.", and click, selection and key events go to handlers on this window.
 * Creating the overlay list also stores it in OverlayList, so the window can reach the list after
 * it is built.
 */
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    /// <summary>The list of overlays the user can pick and delete from.</summary>
    private ListView? OverlayList;

    /// <summary>
    /// Reads an application-level resource by key and casts it, so a resource of another type makes
    /// the cast throw InvalidCastException.
    /// </summary>
    private static T FromResources<T>(string key) => (T)Application.Current.Resources[key];

    private Slider CreateDrawPenWidthSlider()
    {
        var slider = new Slider();
        // TwoWay, so dragging the slider writes DrawPenWidth back and changes made in the view
        // model move the slider.
        slider.SetBinding(RangeBase.ValueProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.DrawPenWidth), BindingMode.TwoWay));
        AutomationProperties.SetAutomationId(slider, "DrawPenWidth");
        AutomationProperties.SetName(slider, "Pen width in pixels");
        return slider;
    }

    private Button CreateUndoDrawStrokeButton()
    {
        var button = new Button();
        button.Click += UndoDrawStrokeButton_Click;
        // OneWay, so the button only reflects CanUndoOverlayStroke and never writes to it.
        button.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.CanUndoOverlayStroke), BindingMode.OneWay));
        AutomationProperties.SetAutomationId(button, "UndoDrawStrokeButton");
        return button;
    }

    private Button CreateClearDrawingButton()
    {
        var button = new Button();
        button.Click += ClearDrawingButton_Click;
        // Bound to the same flag as the undo button, so clear and undo are enabled and disabled
        // together.
        button.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.CanUndoOverlayStroke), BindingMode.OneWay));
        AutomationProperties.SetAutomationId(button, "ClearDrawingButton");
        AutomationProperties.SetHelpText(button, "Takes the whole drawing off the camera.");
        return button;
    }

    private Button CreateDoneDrawingButton()
    {
        var button = new Button();
        // Unlike undo and clear, this button has no IsEnabled binding, so it stays enabled.
        button.Click += DoneDrawingButton_Click;
        AutomationProperties.SetAutomationId(button, "DoneDrawingButton");
        return button;
    }

    /// <summary>The card that holds the drawing tools: shown only while an overlay is being drawn.</summary>
    private Border CreateDrawingCard()
    {
        var card = new Border { Style = FromResources<Style>("CardStyle") };
        card.SetBinding(UIElement.VisibilityProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.IsDrawingOverlay), BindingMode.OneWay));
        return card;
    }

    private ListView CreateOverlayList()
    {
        var list = new ListView { Name = "OverlayList" };
        // Kept in the field for use by the window's other code; a second call would replace it
        // with the newer list.
        OverlayList = list;
        // OneTime, so if Overlays is later replaced by another collection object, the list keeps
        // showing the first one.
        list.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.Overlays), BindingMode.OneTime));
        // OneWay, so a pick made in the list does not flow back through this binding; the
        // SelectionChanged handler below takes that role.
        list.SetBinding(Selector.SelectedItemProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.SelectedOverlay), BindingMode.OneWay));
        list.SelectionChanged += OverlayList_SelectionChanged;
        // PreviewKeyDown sees key presses before the list's own key handling runs.
        list.PreviewKeyDown += OverlayList_PreviewKeyDown;
        list.ItemContainerStyle = FromResources<Style>("RowStyle");
        AutomationProperties.SetAutomationId(list, "OverlayList");
        AutomationProperties.SetName(list, "Overlays");
        return list;
    }

    /// <summary>
    /// Each call returns a new TextBlock; only the style and brush resources are shared.
    /// </summary>
    private static TextBlock CreateMutedCaption() => new()
    {
        Style = FromResources<Style>("CaptionTextBlockStyle"),
        Foreground = FromResources<Brush>("SkinMuted"),
    };

    private static TextBlock CreateSelectedOverlayText()
    {
        var text = new TextBlock { Foreground = FromResources<Brush>("SkinMuted") };
        // The automation name is fixed, so assistive tools announce "Selected Overlay" whatever
        // text the block shows.
        AutomationProperties.SetName(text, "Selected Overlay");
        return text;
    }

    private ItemsControl CreatePetActions()
    {
        var actions = new ItemsControl();
        // No item template is set here, so each action is shown with the default ItemsControl
        // presentation.
        actions.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.SelectedPetActions), BindingMode.OneWay));
        AutomationProperties.SetName(actions, "Pet actions");
        return actions;
    }

    private ToggleSwitch CreatePetFollowsFaceSwitch()
    {
        var toggle = new ToggleSwitch();
        toggle.SetBinding(ToggleSwitch.IsOnProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.SelectedPetFollowsFace), BindingMode.TwoWay));
        // Enabled only while CanToggleFollowFace is true; IsOn itself is two-way with
        // SelectedPetFollowsFace.
        toggle.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.CanToggleFollowFace), BindingMode.OneWay));
        AutomationProperties.SetAutomationId(toggle, "PetFollowsFace");
        AutomationProperties.SetName(toggle, "Follow my face");
        AutomationProperties.SetHelpText(toggle, "The pet keeps its place beside your face as you move.");
        return toggle;
    }

    private ToggleSwitch CreatePetReactsToFaceSwitch()
    {
        var toggle = new ToggleSwitch();
        toggle.SetBinding(ToggleSwitch.IsOnProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.SelectedPetReactsToFace), BindingMode.TwoWay));
        toggle.SetBinding(Control.IsEnabledProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.CanToggleReactToFace), BindingMode.OneWay));
        AutomationProperties.SetAutomationId(toggle, "PetReactsToFace");
        AutomationProperties.SetName(toggle, "React to my face");
        // Unlike the follow switch, whose help text is fixed, this help text comes from
        // SelectedPetReactions, so it changes with the selected pet.
        toggle.SetBinding(AutomationProperties.HelpTextProperty, ViewModelBinding("ViewModel." + nameof(MainViewModel.SelectedPetReactions), BindingMode.OneWay));
        return toggle;
    }
}
