/*
 * Finishes setting up the controls of the photo options panel that style text and shapes, one
 * method per control. Each method receives a control that already exists, stores it in a field on
 * the view instance __that, and usually registers it by name in gde's name scope. It then attaches
 * an event handler, tooltip, automation id and name, resource styles, or a one-way visibility
 * binding to a Photo property. Every method ends with SetBaseUri and then CreationComplete, so
 * each control's setup is fully applied before it is marked complete. Each event handler is built
 * from gde's WeakReference rather than from gde itself.
 */
using System;
using Uno;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using GenieTake.App.ViewModels;
using Microsoft.UI.Xaml.Markup;
namespace GenieTake.App
{
    public sealed partial class PhotoOptionsView : global::Microsoft.UI.Xaml.Controls.UserControl
    {

		private sealed partial class LayoutBuilder
		{
			/// <summary>
			/// Sets up the font size number box. The registered name and the field assignment let
			/// code elsewhere reach the same box by name lookup or through __that.TextSizeBox.
			/// </summary>
			internal void SetUpTextSizeBox(global::Microsoft.UI.Xaml.Controls.NumberBox __p1)
			{
				// The string passed here is the lookup key in gde's name scope. Renaming it
				// without changing every FindName-style lookup would make those lookups fail.
				gde.__nameScope.RegisterName("TextSizeBox", (__p1));

				__that.TextSizeBox = __p1;
					// The handler object receives gde's weak reference. Its Invoke method, not
					// gde, is what the box's event list holds.
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ1_NumBox_ValCha_ValueChanged_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ1_NumBox_ValCha_ValueChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				// ValueChanged uses a typed handler that receives the NumberBox itself and the old
				// and new values. Every committed change to the size therefore goes through
				// handler.Invoke.
				__p1.ValueChanged += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.NumberBox, global::Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs>(handler.Invoke);

				// The automation id is a stable key for UI automation and tests. The name set
				// below is the label that screen readers announce.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextSize");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Text size");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				// Stays as the last call so that the name, field, handler, automation properties
				// and base URI are all in place before the control is marked complete.
				__p1.CreationComplete();
			}
			/// <summary>
			/// The bold, italic and underline toggles follow the same shape. Each one stores the
			/// control, subscribes Click through its own handler type, and sets a tooltip that
			/// advertises the keyboard shortcut used while typing.
			/// </summary>
			internal void SetUpTextBoldToggle(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				gde.__nameScope.RegisterName("TextBoldToggle", (__p1));

				__that.TextBoldToggle = __p1;
					// Each toggle gets its own handler type, told apart by the position of its
					// button within the row, so the three buttons never share a handler instance.
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ2_StaPanΞ0_TogBut_Cli_Click_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ2_StaPanΞ0_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(handler.Invoke);

				// This tooltip only names the Ctrl+B shortcut. Nothing in this method binds the
				// key, so changing the text does not change the shortcut.
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Bold (Ctrl+B while typing)");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextBold");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Bold");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the italic toggle in the same order as the bold one. It has its own handler
			/// type and its own automation id, PhotoTextItalic.
			/// </summary>
			internal void SetUpTextItalicToggle(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				gde.__nameScope.RegisterName("TextItalicToggle", (__p1));

				__that.TextItalicToggle = __p1;
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ2_StaPanΞ1_TogBut_Cli_Click_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ2_StaPanΞ1_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(handler.Invoke);

				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Italic (Ctrl+I while typing)");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextItalic");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Italic");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the underline toggle. It matches the other two toggles apart from its name,
			/// its handler type and its automation strings.
			/// </summary>
			internal void SetUpTextUnderlineToggle(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				gde.__nameScope.RegisterName("TextUnderlineToggle", (__p1));

				__that.TextUnderlineToggle = __p1;
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ2_StaPanΞ2_TogBut_Cli_Click_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ2_StaPanΞ2_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(handler.Invoke);

				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Underline (Ctrl+U while typing)");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextUnderline");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Underline");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the alignment combo box. SelectionChanged fires whenever the selected item
			/// changes and passes the added and removed items to handler.Invoke.
			/// </summary>
			internal void SetUpTextAlignPicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
			{
				gde.__nameScope.RegisterName("TextAlignPicker", (__p1));

				__that.TextAlignPicker = __p1;
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ3_ComBox_SelCha_SelectionChanged_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ3_ComBox_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.SelectionChanged += new global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(handler.Invoke);

				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "How the lines of text line up with each other");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextAlign");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Text alignment");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the picker for a text outline or shadow. Like the alignment picker, it
			/// reports changes only through SelectionChanged.
			/// </summary>
			internal void SetUpTextEffectPicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
			{
				gde.__nameScope.RegisterName("TextEffectPicker", (__p1));

				__that.TextEffectPicker = __p1;
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ4_ComBox_SelCha_SelectionChanged_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ4_ComBox_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.SelectionChanged += new global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(handler.Invoke);

				// The tooltip explains what the effect is for, while the automation name set below
				// gives a shorter label for assistive technology.
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Keeps text readable on a busy picture: a contrasting outline round the letters, or a soft shadow");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextEffect");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Text readability effect");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up a caption label with no name registration. It can only be reached through
			/// the _component_37 field, not by name lookup.
			/// </summary>
			internal void _component_37_Set(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_37 = __p1;

				// Both resources are resolved by key through the global parse context. If a key is
				// missing, the style or foreground is not taken from these resources.
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", false, false, GlobalStaticResources.__ParseContext_);

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the wrap grid for text colour swatches. This method attaches no items and no
			/// handlers to the grid.
			/// </summary>
			internal void SetUpTextInkSwatches(global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("TextInkSwatches", (__p1));

				__that.TextInkSwatches = __p1;

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the on/off switch for a text background. The switch raises Toggled when its
			/// IsOn state flips, and that event is routed to the handler created here.
			/// </summary>
			internal void SetUpTextBackgroundSwitch(global::Microsoft.UI.Xaml.Controls.ToggleSwitch __p1)
			{
				gde.__nameScope.RegisterName("TextBackgroundSwitch", (__p1));

				__that.TextBackgroundSwitch = __p1;
					// This handler is built from gde's weak reference, the same pattern the
					// buttons and pickers use.
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ7_TogSwi_Tog_Toggled_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ7_TogSwi_Tog_Toggled_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Toggled += new global::Microsoft.UI.Xaml.RoutedEventHandler(handler.Invoke);

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoTextBackground");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Text background");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the fill colour swatches, which show or hide according to the
			/// Photo.TextBackground path rather than through an event.
			/// </summary>
			internal void SetUpTextFillSwatches(global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				// The same grid is stored in _component_38 and, further down, in TextFillSwatches.
				// Both fields refer to one control.
				__that._component_38 = __p1;

				gde.__nameScope.RegisterName("TextFillSwatches", (__p1));

				__that.TextFillSwatches = __p1;

				// Binds Visibility one-way, so changes flow from the source into the grid and
				// never back. The binding source is resolved through __that.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(
					new global::Microsoft.UI.Xaml.Data.Binding()
					{

						// When the value cannot be resolved, FallbackValue "Collapsed" applies.
						// The grid is then hidden rather than shown with no data behind it.
						Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
						FallbackValue = (object) "Collapsed",
					}
					,
					__that, (___b, ___t) =>
					{
						// The provider lambda gives the binding its source. The null argument
						// passes no extra property paths, and the last argument is the path the
						// binding follows.
						return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, __ctx =>
						{
							// Returns (true, ctx) only when the target is a PhotoOptionsView and
							// TryGetInstance_xBind_38 succeeds. Any other case returns (false,
							// default), which leaves the fallback in effect.
							return (__ctx as global::GenieTake.App.PhotoOptionsView) is { } instance && TryGetInstance_xBind_38(instance, out var ctx)
							? (true, ctx)
							: (false, default);
						}, null, "Photo.TextBackground");
					}
				));

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up a muted caption label. It takes a style resource but no foreground resource,
			/// unlike the caption labels that also apply SkinText.
			/// </summary>
			internal void _component_39_Set(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_39 = __p1;

				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "MutedCaptionStyle", false, false, GlobalStaticResources.__ParseContext_);

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the panel that holds the text option controls. It is shown or hidden as a
			/// whole through a one-way binding to Photo.ShowsTextOptions.
			/// </summary>
			internal void _component_40_Set(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
			{
				__that._component_40 = __p1;

				// Uses the same binding pattern as the fill swatches, with TryGetInstance_xBind_39
				// and a different path. Because the fallback is Collapsed, the panel stays hidden
				// whenever the source cannot be resolved.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(
					new global::Microsoft.UI.Xaml.Data.Binding()
					{

						Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
						FallbackValue = (object) "Collapsed",
					}
					,
					__that, (___b, ___t) =>
					{
						return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, __ctx =>
						{
							return (__ctx as global::GenieTake.App.PhotoOptionsView) is { } instance && TryGetInstance_xBind_39(instance, out var ctx)
							? (true, ctx)
							: (false, default);
						}, null, "Photo.ShowsTextOptions");
					}
				));

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the caption for the shape section. It uses the same two resources and the
			/// same order as _component_37 and _component_43.
			/// </summary>
			internal void _component_41_Set(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_41 = __p1;

				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", false, false, GlobalStaticResources.__ParseContext_);

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the shape ink swatch grid. Like the text ink grid, it is registered by name
			/// and stored in a field, with nothing else attached here.
			/// </summary>
			internal void SetUpShapeInkSwatches(global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("ShapeInkSwatches", (__p1));

				__that.ShapeInkSwatches = __p1;

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the arrow style picker. This is the only control in the file that combines a
			/// SelectionChanged handler with a visibility binding.
			/// </summary>
			internal void SetUpArrowStylePicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
			{
				// The picker is stored in _component_42 before the name is registered, and then in
				// ArrowStylePicker, so both fields hold the same ComboBox.
				__that._component_42 = __p1;

				gde.__nameScope.RegisterName("ArrowStylePicker", (__p1));

				__that.ArrowStylePicker = __p1;
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ6_StaPanΞ2_ComBox_SelCha_SelectionChanged_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ6_StaPanΞ2_ComBox_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.SelectionChanged += new global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(handler.Invoke);

				// The picker is visible only while the path Photo.ShowsArrowStyle resolves to a
				// visible value. Otherwise the Collapsed fallback hides it, even though its
				// SelectionChanged handler is still attached.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(
					new global::Microsoft.UI.Xaml.Data.Binding()
					{

						Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
						FallbackValue = (object) "Collapsed",
					}
					,
					__that, (___b, ___t) =>
					{
						return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, __ctx =>
						{
							// Uses TryGetInstance_xBind_40. Each bound control in this file uses
							// its own numbered lookup, from 38 through 42.
							return (__ctx as global::GenieTake.App.PhotoOptionsView) is { } instance && TryGetInstance_xBind_40(instance, out var ctx)
							? (true, ctx)
							: (false, default);
						}, null, "Photo.ShowsArrowStyle");
					}
				));

				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Straight, a head at both ends, curved, or thin at the start and wide at the head");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoArrowStyle");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Arrow style");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up a further caption label and applies the same caption style and SkinText
			/// foreground as the other caption labels.
			/// </summary>
			internal void _component_43_Set(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_43 = __p1;

				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", false, false, GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", false, false, GlobalStaticResources.__ParseContext_);

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the shape fill swatch grid. Unlike the text fill grid, it carries no binding
			/// of its own; its visibility is left to whatever contains it.
			/// </summary>
			internal void SetUpShapeFillSwatches(global::Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("ShapeFillSwatches", (__p1));

				__that.ShapeFillSwatches = __p1;

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up a panel whose visibility follows Photo.ShowsShapeFill through
			/// TryGetInstance_xBind_41. It falls back to Collapsed on failure, like every binding
			/// in this file.
			/// </summary>
			internal void _component_44_Set(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
			{
				__that._component_44 = __p1;

				// The one-way binding means that showing or hiding this panel never writes a value
				// back to Photo.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(
					new global::Microsoft.UI.Xaml.Data.Binding()
					{

						Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
						FallbackValue = (object) "Collapsed",
					}
					,
					__that, (___b, ___t) =>
					{
						return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, __ctx =>
						{
							return (__ctx as global::GenieTake.App.PhotoOptionsView) is { } instance && TryGetInstance_xBind_41(instance, out var ctx)
							? (true, ctx)
							: (false, default);
						}, null, "Photo.ShowsShapeFill");
					}
				));

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the number box for line thickness. It is wired like TextSizeBox, with a
			/// typed ValueChanged handler, and has no tooltip.
			/// </summary>
			internal void SetUpShapeThicknessBox(global::Microsoft.UI.Xaml.Controls.NumberBox __p1)
			{
				gde.__nameScope.RegisterName("ShapeThicknessBox", (__p1));

				__that.ShapeThicknessBox = __p1;
					// The handler type is distinct from the one for the text size box, so size
					// changes and thickness changes reach separate Invoke methods.
					__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ6_StaPanΞ4_NumBox_ValCha_ValueChanged_Handler handler =
					new __PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ6_StaPanΞ4_NumBox_ValCha_ValueChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.ValueChanged += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.NumberBox, global::Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs>(handler.Invoke);

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoShapeThickness");

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Line thickness");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up a second muted caption, styled by the same key as _component_39.
			/// </summary>
			internal void _component_45_Set(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_45 = __p1;

				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "MutedCaptionStyle", false, false, GlobalStaticResources.__ParseContext_);

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the panel for shape options, whose visibility follows
			/// Photo.ShowsShapeOptions.
			/// </summary>
			internal void _component_46_Set(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
			{
				__that._component_46 = __p1;

				// Uses the same one-way binding with a Collapsed fallback as the other bound
				// panels, resolved through TryGetInstance_xBind_42. While the source cannot be
				// resolved, the shape options stay hidden.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(
					new global::Microsoft.UI.Xaml.Data.Binding()
					{

						Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
						FallbackValue = (object) "Collapsed",
					}
					,
					__that, (___b, ___t) =>
					{
						return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, __ctx =>
						{
							return (__ctx as global::GenieTake.App.PhotoOptionsView) is { } instance && TryGetInstance_xBind_42(instance, out var ctx)
							? (true, ctx)
							: (false, default);
						}, null, "Photo.ShowsShapeOptions");
					}
				));

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
		}
	}
}
