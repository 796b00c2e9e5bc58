/*
 * Builds the mark-tool part of the photo options panel. Each method receives one newly created
 * element, keeps it on the owning PhotoOptionsView as a named property, a numbered _component
 * field or both, and attaches event handlers, one-way bindings to the view's Photo state, and
 * accessibility or tooltip text. Every binding reaches its value through the matching
 * TryGetInstance_xBind_N on the view, so a control shows its fallback (False or Collapsed)
 * whenever that lookup fails. Handlers are built around a weak reference taken from gde. Every
 * method ends with SetBaseUri and then CreationComplete, so any new setup step belongs before
 * those two calls.
 */
namespace GenieTake.App
{
	public sealed partial class PhotoOptionsView : Microsoft.UI.Xaml.Controls.UserControl
	{
		private sealed partial class LayoutBuilder
		{
			/// <summary>
			/// Sets up the eraser ToggleButton. Its checked state and its enabled state both come
			/// from Photo through one-way bindings, and clicks are passed to a handler that holds
			/// gde only weakly.
			/// </summary>
			internal void SetUpEraserToggle(Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				// The same element is kept in _component_24 and in the EraserToggle property, so
				// both references point at one control.
				__that._component_24 = __p1;
				// Registering the name in gde's name scope lets name-based lookups find the toggle
				// as "EraserToggle". Assigning the field alone would not make it findable by name.
				gde.__nameScope.RegisterName("EraserToggle", __p1);
				__that.EraserToggle = __p1;
				// Row index 3 is zero-based, so this is the fourth row of the parent Grid. If the
				// Grid has fewer rows, XAML layout puts the element in the last row.
				Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 3);
				// The handler object is given gde's WeakReference rather than gde itself, so the
				// Click subscription on the button does not keep gde alive on its own.
				__p1.Click += new Microsoft.UI.Xaml.RoutedEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ9_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				// The setter argument is default, so this one-way binding never writes IsChecked
				// back to Photo.IsEraserOn. The string "False" is the fallback used when
				// TryGetInstance_xBind_31 reports false and no Photo instance is available.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,FallbackValue="False"}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_31(__that, out var ___inst31) switch{true => (true, (object)___inst31), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.IsEraserOn"})));
				// The toggle is enabled only while Photo.HasPicture is true. With the "False"
				// fallback, it stays disabled whenever the Photo lookup through
				// TryGetInstance_xBind_32 fails.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,FallbackValue="False"}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_32(__that, out var ___inst32) switch{true => (true, (object)___inst32), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.HasPicture"})));
				// The automation id is the stable handle that UI automation and tests use to find
				// the control, independent of the visible Name below.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1,"PhotoEraserToggle");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1,"Eraser");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1,"Eraser (X): drag over marks to remove them whole");
				// AutomationProperties.AcceleratorKey only reports the "X" shortcut to assistive
				// technology. It does not register a key handler, so pressing X has to be handled
				// somewhere else.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1,"X");
				// The help text is read out by assistive technology as a longer description next
				// to the short "Eraser" name and the tooltip.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1,"Drag over lines, shapes, numbers, callouts or text to remove each one it touches. The picture and pasted pictures are not changed.");
				// The base URI set here is the one relative resource URIs on this element resolve
				// against.
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Sets up the text box that edits the text of the selected callout or text item. It is
			/// visible only while Photo.HasSelectedText is true and reports edits through three
			/// handlers.
			/// </summary>
			internal void SetUpCalloutTextBox(Microsoft.UI.Xaml.Controls.TextBox __p1)
			{
				__that._component_25 = __p1;
				gde.__nameScope.RegisterName("CalloutTextBox", __p1);
				__that.CalloutTextBox = __p1;
				// TextChanged fires on every edit, including edits made in code, while LostFocus
				// fires once when the user leaves the box. These are the two points where the
				// entered text can be observed.
				__p1.TextChanged += new global::Microsoft.UI.Xaml.Controls.TextChangedEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ1_TexBox_TexCha_TextChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				((global::Microsoft.UI.Xaml.UIElement)__p1).LostFocus += new global::Microsoft.UI.Xaml.RoutedEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ1_TexBox_LosFoc_LostFocus_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				((global::Microsoft.UI.Xaml.UIElement)__p1).PreviewKeyDown += new global::Microsoft.UI.Xaml.Input.KeyEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ1_TexBox_PreKeyDow_PreviewKeyDown_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				// The "Collapsed" fallback keeps the text box hidden whenever
				// TryGetInstance_xBind_33 cannot supply Photo, so it never shows without a
				// selected item to edit.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,FallbackValue="Collapsed"}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_33(__that, out var ___inst33) switch{true => (true, (object)___inst33), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.HasSelectedText"})));
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1,"PhotoCalloutText");
				// This automation name stands in for a visible label, because the box has no label
				// of its own in this setup.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1,"Text of the callout or text item");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Sets up the blur style ComboBox. Unlike most elements here, it gets no numbered
			/// _component field and no binding: its selected item is not driven from Photo here,
			/// and changes leave only through the SelectionChanged handler.
			/// </summary>
			internal void SetUpBlurStylePicker(Microsoft.UI.Xaml.Controls.ComboBox __p1)
			{
				gde.__nameScope.RegisterName("BlurStylePicker", __p1);
				__that.BlurStylePicker = __p1;
				__p1.SelectionChanged += new Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ2_StaPanΞ0_ComBox_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1,"PhotoBlurStyle");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1,"Blur style");
				// The tooltip text says the choice affects the next drag, so a change here is
				// meant for marks not yet drawn.
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1,"How the next drag hides what is under it");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Caption TextBlock with the MutedCaptionStyle style. The style is looked up by key as
			/// a static resource in the app's global resources, not as a theme resource.
			/// </summary>
			internal void _component_26_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_26 = __p1;
				// Because isThemeResourceExtension is false, the style is resolved once here, as
				// with a StaticResource, rather than tracked for theme changes. A missing
				// "MutedCaptionStyle" key therefore cannot be picked up later.
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "MutedCaptionStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Container StackPanel for the blur options, shown only while Photo.IsBlurOn is true.
			/// </summary>
			internal void _component_27_Set(Microsoft.UI.Xaml.Controls.StackPanel __p1)
			{
				__that._component_27 = __p1;
				// Binding Visibility to a property whose path name suggests a bool, with the
				// string fallback "Collapsed", means the panel stays hidden whenever
				// TryGetInstance_xBind_34 reports no Photo instance.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,FallbackValue="Collapsed"}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_34(__that, out var ___inst34) switch{true => (true, (object)___inst34), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.IsBlurOn"})));
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// TextBlock showing the number that the next numbered mark will get. Its Text is bound
			/// one-way to Photo.NextNumberText and its colour comes from the SkinText resource.
			/// </summary>
			internal void _component_28_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_28 = __p1;
				// This binding has no FallbackValue, unlike the Visibility and IsEnabled bindings
				// in this builder, so the text is left without a bound value whenever the Photo
				// lookup fails.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_35(__that, out var ___inst35) switch{true => (true, (object)___inst35), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.NextNumberText"})));
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1,"PhotoNextNumber");
				// A Polite live setting lets screen readers announce each change of the next
				// number once they are idle, without interrupting current speech.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(__p1,global::Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Caption TextBlock that takes both its style and its foreground from global static
			/// resources. The explicit SkinText foreground applies on top of the colour set by
			/// CaptionTextBlockStyle, because a local value wins over a style setter.
			/// </summary>
			internal void _component_29_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_29 = __p1;
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Wrap grid for the number fill colour swatches. This method only registers it as
			/// "NumberFillSwatches" and stores it on the view. It adds no children, handlers or
			/// bindings.
			/// </summary>
			internal void SetUpNumberFillSwatches(Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("NumberFillSwatches", __p1);
				__that.NumberFillSwatches = __p1;
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Second caption TextBlock with the same style and foreground as _component_29. Each
			/// caption gets its own field, because one TextBlock can have only one parent.
			/// </summary>
			internal void _component_30_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_30 = __p1;
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Wrap grid for the number outline colour swatches. As with the fill swatches, it is
			/// only named and stored, with no content or handlers attached here.
			/// </summary>
			internal void SetUpNumberOutlineSwatches(Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("NumberOutlineSwatches", __p1);
				__that.NumberOutlineSwatches = __p1;
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Muted caption TextBlock, resolved from MutedCaptionStyle in the same one-time static
			/// way as _component_26.
			/// </summary>
			internal void _component_31_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_31 = __p1;
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "MutedCaptionStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Container StackPanel for the number options, collapsed unless
			/// Photo.ShowsNumberOptions is true or while the Photo lookup through
			/// TryGetInstance_xBind_36 fails.
			/// </summary>
			internal void _component_32_Set(Microsoft.UI.Xaml.Controls.StackPanel __p1)
			{
				__that._component_32 = __p1;
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,FallbackValue="Collapsed"}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_36(__that, out var ___inst36) switch{true => (true, (object)___inst36), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.ShowsNumberOptions"})));
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Sets up the callout shape ComboBox. Like the blur style picker, it has no binding,
			/// so its shown selection is not updated from Photo here. The user's choice goes out
			/// only through the SelectionChanged handler.
			/// </summary>
			internal void SetUpCalloutShapePicker(Microsoft.UI.Xaml.Controls.ComboBox __p1)
			{
				gde.__nameScope.RegisterName("CalloutShapePicker", __p1);
				__that.CalloutShapePicker = __p1;
				// The handler is built around gde's weak reference in the same way as the other
				// handlers, so the ComboBox subscription does not by itself keep gde alive.
				__p1.SelectionChanged += new Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ4_StaPanΞ0_ComBox_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1,"PhotoCalloutShape");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1,"Callout shape");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Caption TextBlock with CaptionTextBlockStyle and the SkinText foreground, set up in
			/// the same way as the other plain captions in this builder.
			/// </summary>
			internal void _component_33_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_33 = __p1;
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Wrap grid for the callout fill colour swatches, registered as "CalloutFillSwatches".
			/// No content is attached in this method.
			/// </summary>
			internal void SetUpCalloutFillSwatches(Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("CalloutFillSwatches", __p1);
				__that.CalloutFillSwatches = __p1;
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Caption TextBlock styled in the same way as _component_33, kept in its own field
			/// _component_34.
			/// </summary>
			internal void _component_34_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_34 = __p1;
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Wrap grid for the callout ink colour swatches, registered as "CalloutInkSwatches"
			/// and stored without content or handlers.
			/// </summary>
			internal void SetUpCalloutInkSwatches(Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid __p1)
			{
				gde.__nameScope.RegisterName("CalloutInkSwatches", __p1);
				__that.CalloutInkSwatches = __p1;
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Muted caption TextBlock, resolved from MutedCaptionStyle as a one-time static
			/// resource lookup.
			/// </summary>
			internal void _component_35_Set(Microsoft.UI.Xaml.Controls.TextBlock __p1)
			{
				__that._component_35 = __p1;
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "MutedCaptionStyle", isThemeResourceExtension:false, isHotReloadSupported:false, context:global::GenieTake.App.GlobalStaticResources.__ParseContext_);
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Container StackPanel for the callout options, shown only while
			/// Photo.ShowsCalloutOptions is true.
			/// </summary>
			internal void _component_36_Set(Microsoft.UI.Xaml.Controls.StackPanel __p1)
			{
				__that._component_36 = __p1;
				// TryGetInstance_xBind_37 is what supplies Photo to this binding. When it reports
				// false, the "Collapsed" fallback applies and the callout options stay hidden.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode=global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,FallbackValue="Collapsed"}, __that, static (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, static ___ctx => (___ctx as global::GenieTake.App.PhotoOptionsView) switch{global::GenieTake.App.PhotoOptionsView __that => global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_37(__that, out var ___inst37) switch{true => (true, (object)___inst37), _ => (false, (object)null)}, _ => (false, (object)null)}, default(global::System.Action<object, object>), new global::System.String[]{"Photo.ShowsCalloutOptions"})));
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
			/// <summary>
			/// Sets up the text font ComboBox. It is named and stored on the view, and selection
			/// changes go to its handler through the weak reference to gde. There is no binding, so
			/// the displayed font is not pushed from Photo by this method.
			/// </summary>
			internal void SetUpTextFontPicker(Microsoft.UI.Xaml.Controls.ComboBox __p1)
			{
				gde.__nameScope.RegisterName("TextFontPicker", __p1);
				__that.TextFontPicker = __p1;
				__p1.SelectionChanged += new Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(new PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ5_StaPanΞ0_ComBox_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference).Invoke);
				// The automation id "PhotoTextFont" follows the same Photo-prefixed scheme as the
				// other controls here, so automation can find each control without relying on its
				// visible name.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1,"PhotoTextFont");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1,"Text font");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				((global::Microsoft.UI.Xaml.FrameworkElement)__p1).CreationComplete();
			}
		}
	}
}
