/*
 * Configures the controls of the clips panel on the main window, one SetUp method per control,
 * each usually called with an already created element. A typical method first stores the control
 * in a numbered component field and/or a named window property, registering names in the shared
 * name scope. It then attaches compiled bindings built by XBind against the window's ViewModel
 * paths, applies static resources, accessibility text and event handlers. CompleteElement comes
 * last, after every property is set. The menu method is the one exception and never calls
 * CompleteElement.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;

namespace GenieTake.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ElementSetup
    {
        /// <summary>
        /// Reads a value from the window; returns false when no value could be produced, and the
        /// out value is then ignored.
        /// </summary>
        private delegate bool XBindGetter(MainWindow window, out object value);

        // Builds a compiled binding against the window, reading through the
        // given getter and writing back through the setter when there is one.
        private BindingBase XBind(BindingMode mode, XBindGetter getter, Action<MainWindow, object>? setter, string[]? paths, object? fallbackValue = null)
        {
            // Only the mode comes from the caller; the path lists go to the provider below rather
            // than to Binding.Path.
            var binding = new Binding { Mode = mode };
            // A null fallback leaves FallbackValue untouched, so only callers that pass one, such
            // as the selection caption's visibility, get a value used when the getter fails.
            if (fallbackValue != null)
            {
                binding.FallbackValue = fallbackValue;
            }

            // The provider yields (true, value) only when the binding context is a MainWindow and
            // the getter succeeds; any other context or a failed read gives (false, null). A null
            // setter leaves the binding with no write-back delegate, which is what every OneWay
            // and OneTime caller passes.
            return Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(binding, __that, (b, target) =>
                Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(
                    b,
                    target,
                    context => context is MainWindow window && getter(window, out var value) ? (true, value) : (false, null),
                    setter == null
                        ? null
                        : new Action<object, object>((context, value) =>
                        {
                            // Writes from a context that is not a MainWindow are dropped silently.
                            if (context is MainWindow window)
                            {
                                setter(window, value);
                            }
                        }),
                    paths));
        }

        /// <summary>
        /// Resolves the resource by its key through the shared resolver and assigns it to the given
        /// property of the target.
        /// </summary>
        private static void ApplyStaticResource(DependencyObject target, DependencyProperty property, string key)
        {
            Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(target, property, key, false, false, GlobalStaticResources.__ParseContext_);
        }

        /// <summary>
        /// Sets the element's base URI, then marks its creation finished; every FrameworkElement
        /// setup here calls it as its final step.
        /// </summary>
        private static void CompleteElement(FrameworkElement element)
        {
            Uno.UI.FrameworkElementHelper.SetBaseUri(element, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            element.CreationComplete();
        }

        /// <summary>
        /// Text and Visibility both follow ClipSelectionCaption, so one view model change refreshes
        /// both.
        /// </summary>
        internal void SetUpClipSelectionCaption(TextBlock caption)
        {
            __that._component_82 = caption;
            BindingOperations.SetBinding(caption, TextBlock.TextProperty,
                XBind(BindingMode.OneWay, MainWindow.TryGetInstance_xBind_52, null, new[] { "ViewModel.ClipSelectionCaption" }));
            ApplyStaticResource(caption, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
            // The "Collapsed" fallback hides the caption whenever the getter yields no value,
            // rather than leaving an empty line visible.
            BindingOperations.SetBinding(caption, UIElement.VisibilityProperty,
                XBind(BindingMode.OneWay, MainWindow.TryGetInstance_xBind_53, null, new[] { "ViewModel.ClipSelectionCaption" }, "Collapsed"));
            CompleteElement(caption);
        }

        /// <summary>
        /// Purely styled text with no bindings; SkinMuted overrides the foreground given by the
        /// caption style applied just before.
        /// </summary>
        internal void SetUpStandInCaption(TextBlock caption)
        {
            __that._component_83 = caption;
            ApplyStaticResource(caption, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
            ApplyStaticResource(caption, TextBlock.ForegroundProperty, "SkinMuted");
            CompleteElement(caption);
        }

        /// <summary>
        /// The name is registered in the scope before the window property is set, so lookups by
        /// name and the field refer to the same toggle.
        /// </summary>
        internal void SetUpShowMeSwitch(ToggleSwitch toggle)
        {
            __that._component_84 = toggle;
            edc.__nameScope.RegisterName("ShowMeSwitch", toggle);
            __that.ShowMeSwitch = toggle;
            // TwoWay: flipping the switch writes back through TrySetInstance_xBind_54 to
            // ShowMeDuringStandIn, and changes to that property move the switch.
            BindingOperations.SetBinding(toggle, ToggleSwitch.IsOnProperty,
                XBind(BindingMode.TwoWay, MainWindow.TryGetInstance_xBind_54,
                    (window, value) => MainWindow.TrySetInstance_xBind_54(window, value),
                    new[] { "ViewModel.ShowMeDuringStandIn" }));
            AutomationProperties.SetAutomationId(toggle, "ShowMeDuringStandInSwitch");
            AutomationProperties.SetName(toggle, "Show me during a Stand-In");
            AutomationProperties.SetHelpText(toggle, "Draws your camera faintly over the Clip in this preview, so you can line up before switching back. Meeting apps never see it.");
            ToolTipService.SetToolTip(toggle, "Only you see this: meeting apps still get the Clip alone.");
            CompleteElement(toggle);
        }

        /// <summary>
        /// Mirrors the previous switch but binds to StandInBorder; the automation id matches the
        /// registered name.
        /// </summary>
        internal void SetUpStandInBorderSwitch(ToggleSwitch toggle)
        {
            __that._component_85 = toggle;
            edc.__nameScope.RegisterName("StandInBorderSwitch", toggle);
            __that.StandInBorderSwitch = toggle;
            BindingOperations.SetBinding(toggle, ToggleSwitch.IsOnProperty,
                XBind(BindingMode.TwoWay, MainWindow.TryGetInstance_xBind_55,
                    (window, value) => MainWindow.TrySetInstance_xBind_55(window, value),
                    new[] { "ViewModel.StandInBorder" }));
            AutomationProperties.SetAutomationId(toggle, "StandInBorderSwitch");
            AutomationProperties.SetName(toggle, "Red border during a Stand-In");
            AutomationProperties.SetHelpText(toggle, "Draws a thin red frame around your whole screen while meeting apps see the Clip instead of your camera. Screen shares and recordings never show it.");
            ToolTipService.SetToolTip(toggle, "Only you see this: it is kept out of screen shares and recordings.");
            CompleteElement(toggle);
        }

        internal void SetUpClipsCard(Border card)
        {
            __that._component_86 = card;
            ApplyStaticResource(card, FrameworkElement.StyleProperty, "CardStyle");
            CompleteElement(card);
        }

        /// <summary>
        /// Row 2 places the list below the rows above it in the parent grid.
        /// </summary>
        internal void SetUpClipList(ListView list)
        {
            __that._component_87 = list;
            edc.__nameScope.RegisterName("ClipList", list);
            __that.ClipList = list;
            Grid.SetRow(list, 2);
            // OneTime with no paths: the items source is read once and not re-read afterwards.
            BindingOperations.SetBinding(list, ItemsControl.ItemsSourceProperty,
                XBind(BindingMode.OneTime, MainWindow.TryGetInstance_xBind_56, null, null));
            // OneWay: SelectedClip drives the highlighted row, but a user's selection is not
            // written back through this binding; it reaches code through the SelectionChanged
            // handler instead.
            BindingOperations.SetBinding(list, Selector.SelectedItemProperty,
                XBind(BindingMode.OneWay, MainWindow.TryGetInstance_xBind_57, null, new[] { "ViewModel.SelectedClip" }));
            // Each handler object is built from the weak reference that edc exposes, not from edc
            // itself.
            var selectionChanged = new MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ0_GriΞ0_GriΞ2_LisVie_SelCha_SelectionChanged_Handler(((Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference);
            list.SelectionChanged += new SelectionChangedEventHandler(selectionChanged.Invoke);
            var keyDown = new MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ0_GriΞ0_GriΞ2_LisVie_KeyDow_KeyDown_Handler(((Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference);
            list.KeyDown += new KeyEventHandler(keyDown.Invoke);
            ApplyStaticResource(list, ItemsControl.ItemContainerStyleProperty, "RowStyle");
            AutomationProperties.SetAutomationId(list, "ClipList");
            AutomationProperties.SetName(list, "Clip Library");
            CompleteElement(list);
        }

        /// <summary>
        /// Unlike most other setups, the panel gets no numbered component field, only the name and
        /// the window property.
        /// </summary>
        internal void SetUpClipsPanel(Grid panel)
        {
            edc.__nameScope.RegisterName("ClipsPanel", panel);
            __that.ClipsPanel = panel;
            CompleteElement(panel);
        }

        /// <summary>
        /// A click-only button; it has no bindings or resources.
        /// </summary>
        internal void SetUpAddTextButton(Button button)
        {
            edc.__nameScope.RegisterName("AddTextButton", button);
            __that.AddTextButton = button;
            var click = new MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ0_StaPanΞ0_But_Cli_Click_Handler(((Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference);
            button.Click += new RoutedEventHandler(click.Invoke);
            AutomationProperties.SetAutomationId(button, "AddTextButton");
            CompleteElement(button);
        }

        internal void SetUpAddImageButton(Button button)
        {
            edc.__nameScope.RegisterName("AddImageButton", button);
            __that.AddImageButton = button;
            var click = new MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ0_StaPanΞ1_But_Cli_Click_Handler(((Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference);
            button.Click += new RoutedEventHandler(click.Invoke);
            AutomationProperties.SetAutomationId(button, "AddImageButton");
            CompleteElement(button);
        }

        /// <summary>
        /// MenuFlyout is not a FrameworkElement, so CompleteElement cannot take it. Its Opening
        /// event lets the handler act just before the menu shows.
        /// </summary>
        internal void SetUpAddPetMenu(MenuFlyout menu)
        {
            edc.__nameScope.RegisterName("AddPetMenu", menu);
            __that.AddPetMenu = menu;
            var opening = new MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ0_StaPanΞ2_DroDowBut_FlyΞ0_MenFly_Ope_Opening_Handler(((Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference);
            menu.Opening += new EventHandler<object>(opening.Invoke);
        }

        /// <summary>
        /// Only registration and an automation id; the attached flyout is configured separately by
        /// SetUpAddPetMenu.
        /// </summary>
        internal void SetUpAddPetButton(DropDownButton button)
        {
            edc.__nameScope.RegisterName("AddPetButton", button);
            __that.AddPetButton = button;
            AutomationProperties.SetAutomationId(button, "AddPetButton");
            CompleteElement(button);
        }

        /// <summary>
        /// IsChecked is OneWay from IsDrawingOverlay, so a click does not write back through the
        /// binding. The Click handler must act, and the checked state then follows the view model
        /// again.
        /// </summary>
        internal void SetUpDrawOverlayButton(ToggleButton button)
        {
            __that._component_88 = button;
            edc.__nameScope.RegisterName("DrawOverlayButton", button);
            __that.DrawOverlayButton = button;
            BindingOperations.SetBinding(button, ToggleButton.IsCheckedProperty,
                XBind(BindingMode.OneWay, MainWindow.TryGetInstance_xBind_58, null, new[] { "ViewModel.IsDrawingOverlay" }));
            var click = new MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ0_StaPanΞ3_TogBut_Cli_Click_Handler(((Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference);
            button.Click += new RoutedEventHandler(click.Invoke);
            AutomationProperties.SetAutomationId(button, "DrawOverlayButton");
            AutomationProperties.SetHelpText(button, "Draw on the camera with the mouse on the preview. Right-drag erases; Esc or Done ends drawing.");
            CompleteElement(button);
        }

        /// <summary>
        /// Same look as the earlier muted caption, with the style applied before the foreground
        /// override.
        /// </summary>
        internal void SetUpDrawCaption(TextBlock caption)
        {
            __that._component_89 = caption;
            ApplyStaticResource(caption, FrameworkElement.StyleProperty, "CaptionTextBlockStyle");
            ApplyStaticResource(caption, TextBlock.ForegroundProperty, "SkinMuted");
            CompleteElement(caption);
        }

        /// <summary>
        /// The colour list is read once, while SelectedIndex is TwoWay with DrawColorIndex.
        /// Choosing the third entry, for example, writes 2 through TrySetInstance_xBind_60.
        /// </summary>
        internal void SetUpDrawColorPicker(ComboBox picker)
        {
            __that._component_90 = picker;
            BindingOperations.SetBinding(picker, ItemsControl.ItemsSourceProperty,
                XBind(BindingMode.OneTime, MainWindow.TryGetInstance_xBind_59, null, null));
            BindingOperations.SetBinding(picker, Selector.SelectedIndexProperty,
                XBind(BindingMode.TwoWay, MainWindow.TryGetInstance_xBind_60,
                    (window, value) => MainWindow.TrySetInstance_xBind_60(window, value),
                    new[] { "ViewModel.DrawColorIndex" }));
            AutomationProperties.SetAutomationId(picker, "DrawColorPicker");
            AutomationProperties.SetName(picker, "Pen colour");
            CompleteElement(picker);
        }
    }
}
