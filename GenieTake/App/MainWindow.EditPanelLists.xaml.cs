/*
 * Builds part of MainWindow's edit panel: two lists, their labels, an add-footage button, a volume
 * slider and two number boxes for a picture's position, with one private method per element. Every
 * method follows the same order: create the control, store it in a per-element field, register it
 * by name if it has one, and place it in its parent grid. It then attaches bindings that read from
 * ViewModel, subscribes event handlers, applies shared style resources and accessibility
 * properties, sets the base URI and finishes creation. Values flow one way from ViewModel into the
 * controls, and user actions come back only through the subscribed handlers. None of these methods
 * inserts its element into a parent panel; Grid.SetRow and Grid.SetColumn only record where it
 * will sit once it is.
 */
namespace GenieTake.App;
public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
{

	/// <summary>
	/// Initializes the ProjectList component.
	/// </summary>
	private void InitializeProjectList()
	{
#nullable disable


		// The local starts null and is assigned at once. From then on the same instance is stored
		// in the component field, the name scope and the ProjectList field, so all three refer to
		// one list.
		global::Microsoft.UI.Xaml.Controls.ListView element180 = null; // ListView
		element180 = new global::Microsoft.UI.Xaml.Controls.ListView();
		// Keeping the instance in _component_180 holds a reference apart from the name scope. The
		// label methods below have only such a field, since they register no name.
		this._component_180 = element180;
		// Registering "ProjectList" makes the list findable by name in this window's name scope.
		// The string matches the ProjectList field assigned next and the automation id set below.
		this.__nameScope.RegisterName("ProjectList", element180);
		ProjectList = element180;
		// Row 2 of the parent grid. The label sits in row 3 and FootageList in row 5, so changing
		// one row index can make elements overlap.
		global::Microsoft.UI.Xaml.Controls.Grid.SetRow(element180, 2);
		// ItemsSource is read once (OneTime) through TryGetInstance_xBind_162 with no watched
		// property path, so replacing the collection instance later won't reach the list. The
		// lambda returns (false, null) when the context isn't a MainWindow, leaving ItemsSource
		// unset. SelectedItem follows ViewModel.OpenEditProject one way: a change to that property
		// moves the selection, but a click never writes back through the binding, so the user's
		// choice reaches code only through the SelectionChanged handler attached here. KeyDown is
		// handled too. Each handler object receives the window's weak reference rather than the
		// window itself, and RowStyle is shared with FootageList.
		global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element180, global::Microsoft.UI.Xaml.Controls.ListView.ItemsSourceProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_162(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,null))
);global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element180, global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_163(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,(new string[]{@"ViewModel.OpenEditProject"})))
);element180.SelectionChanged += new global::Microsoft.UI.Xaml.Controls.SelectionChangedEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_SelCha_SelectionChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element180.KeyDown += new global::Microsoft.UI.Xaml.Input.KeyEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_KeyDow_KeyDown_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(element180, global::Microsoft.UI.Xaml.Controls.ListView.ItemContainerStyleProperty, "RowStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: global::GenieTake.App.GlobalStaticResources.__ParseContext_);global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(element180, @"ProjectList");global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element180, @"Projects");
		// The base URI lets relative resource references on this element resolve against the
		// window's own location.
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element180, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		// Kept last so the element is marked complete only after every property, binding and
		// handler above is in place.
		element180.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the ProjectListLabel component.
	/// </summary>
	private void InitializeProjectListLabel()
	{
#nullable disable


		// A label with no registered name and no Text assigned here. The _component_181 field is
		// the only reference these methods keep to it.
		global::Microsoft.UI.Xaml.Controls.TextBlock element181 = null; // TextBlock
		element181 = new global::Microsoft.UI.Xaml.Controls.TextBlock();
		this._component_181 = element181;
		// Row 3 puts the label directly below ProjectList in row 2 and above FootageList in row 5.
		global::Microsoft.UI.Xaml.Controls.Grid.SetRow(element181, 3);
		// With isThemeResourceExtension false, SectionHeaderStyle is looked up as a static
		// resource through the global resource parse context rather than as a theme resource.
		global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(element181, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "SectionHeaderStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: global::GenieTake.App.GlobalStaticResources.__ParseContext_);
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element181, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element181.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the AddFootageButton component.
	/// </summary>
	private void InitializeAddFootageButton()
	{
#nullable disable


		// A button whose enabled state comes from the view model and whose Click goes to a handler
		// object.
		global::Microsoft.UI.Xaml.Controls.Button element182 = null; // Button
		element182 = new global::Microsoft.UI.Xaml.Controls.Button();
		this._component_182 = element182;
		this.__nameScope.RegisterName("AddFootageButton", element182);
		AddFootageButton = element182;
		// The Click handler object is built around the window's weak reference, so this
		// subscription does not hand the button a direct reference to the window.
		element182.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ4_StaPanΞ0_But_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);
		// IsEnabled follows ViewModel.CanAddEditFootage one way and is re-read whenever that
		// property reports a change, so the button turns on and off without other code touching
		// it. No FallbackValue is given, so if no value is obtained, IsEnabled keeps its default
		// of true.
		global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element182, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_164(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,(new string[]{@"ViewModel.CanAddEditFootage"})))
);global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(element182, @"AddFootageButton");global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element182, @"Add footage");
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element182, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element182.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the FootageListLabel component.
	/// </summary>
	private void InitializeFootageListLabel()
	{
#nullable disable


		// No name and no grid row are set here, so this label is reachable only through
		// _component_183.
		global::Microsoft.UI.Xaml.Controls.TextBlock element183 = null; // TextBlock
		element183 = new global::Microsoft.UI.Xaml.Controls.TextBlock();
		this._component_183 = element183;
		// Two static resources are applied: CaptionTextBlockStyle for the type, then the SkinMuted
		// brush set on the element itself as its Foreground.
		global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(element183, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: global::GenieTake.App.GlobalStaticResources.__ParseContext_);global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(element183, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinMuted", isThemeResourceExtension: false, isHotReloadSupported: false, context: global::GenieTake.App.GlobalStaticResources.__ParseContext_);
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element183, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element183.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the FootageList component.
	/// </summary>
	private void InitializeFootageList()
	{
#nullable disable


		// FootageList is built like ProjectList: it is registered under its own name, gets the
		// shared RowStyle, and reads its item source once.
		global::Microsoft.UI.Xaml.Controls.ListView element184 = null; // ListView
		element184 = new global::Microsoft.UI.Xaml.Controls.ListView();
		this._component_184 = element184;
		this.__nameScope.RegisterName("FootageList", element184);
		FootageList = element184;
		// Row 5, below ProjectListLabel in row 3. No method here assigns row 4.
		global::Microsoft.UI.Xaml.Controls.Grid.SetRow(element184, 5);
		// ItemsSource comes once from TryGetInstance_xBind_165 with no watched path. The list is
		// wired both as a drop target (DragOver, Drop) and as a drag source (DragItemsStarting,
		// DragItemsCompleted), and DoubleTapped adds a second gesture. Each handler receives the
		// window's weak reference. Unlike ProjectList, it has no SelectedItem binding and no
		// SelectionChanged or KeyDown handler.
		global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element184, global::Microsoft.UI.Xaml.Controls.ListView.ItemsSourceProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_165(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,null))
);element184.DragOver += new global::Microsoft.UI.Xaml.DragEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_DraOve_DragOver_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element184.Drop += new global::Microsoft.UI.Xaml.DragEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_Dro_Drop_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element184.DoubleTapped += new global::Microsoft.UI.Xaml.Input.DoubleTappedEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_DouTap_DoubleTapped_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element184.DragItemsStarting += new global::Microsoft.UI.Xaml.Controls.DragItemsStartingEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_DraIteSta_DragItemsStarting_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element184.DragItemsCompleted += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.ListViewBase, global::Microsoft.UI.Xaml.Controls.DragItemsCompletedEventArgs>(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_DraIteCom_DragItemsCompleted_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(element184, global::Microsoft.UI.Xaml.Controls.ListView.ItemContainerStyleProperty, "RowStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: global::GenieTake.App.GlobalStaticResources.__ParseContext_);global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(element184, @"FootageList");global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element184, @"Footage");
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element184, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element184.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the EditVolumeSlider component.
	/// </summary>
	private void InitializeEditVolumeSlider()
	{
#nullable disable


		// A slider for the selected segment's volume, with two bindings that read the same
		// view-model property.
		global::Microsoft.UI.Xaml.Controls.Slider element185 = null; // Slider
		element185 = new global::Microsoft.UI.Xaml.Controls.Slider();
		this._component_185 = element185;
		this.__nameScope.RegisterName("EditVolumeSlider", element185);
		EditVolumeSlider = element185;
		// Value follows ViewModel.EditSegmentVolume one way, so moving the thumb doesn't write
		// back through the binding; the ValueChanged and PointerCaptureLost handlers attached
		// below are what see user changes. Visibility reads the same property through
		// TryGetInstance_xBind_167, so both re-evaluate on one change notification. FallbackValue
		// "Collapsed" hides the slider when no value can be produced, for instance when the
		// context isn't a MainWindow and the lambda returns (false, null). Loaded is handled as
		// well.
		global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element185, global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_166(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,(new string[]{@"ViewModel.EditSegmentVolume"})))
);global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element185, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, FallbackValue = "Collapsed"}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_167(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,(new string[]{@"ViewModel.EditSegmentVolume"})))
);element185.Loaded += new global::Microsoft.UI.Xaml.RoutedEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ0_Sli_Loa_Loaded_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element185.ValueChanged += new global::Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ0_Sli_ValCha_ValueChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);element185.PointerCaptureLost += new global::Microsoft.UI.Xaml.Input.PointerEventHandler(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ0_Sli_PoiCapLos_PointerCaptureLost_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(element185, @"EditVolumeSlider");global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element185, @"Volume of the selected Segment");global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(element185, @"Volume of the selected Segment's sound, 0 to 200%");
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element185, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element185.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the EditOverlayLabels component.
	/// </summary>
	private void InitializeEditOverlayLabels()
	{
#nullable disable


		// A bold body-style label for the overlay section. No name and no text are assigned here,
		// so it is reachable only through _component_186.
		global::Microsoft.UI.Xaml.Controls.TextBlock element186 = null; // TextBlock
		element186 = new global::Microsoft.UI.Xaml.Controls.TextBlock();
		this._component_186 = element186;
		global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(element186, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "BodyStrongTextBlockStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: global::GenieTake.App.GlobalStaticResources.__ParseContext_);
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element186, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element186.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the EditOverlayX component.
	/// </summary>
	private void InitializeEditOverlayX()
	{
#nullable disable


		// A NumberBox for the picture's X position in pixels. No column is set, so it takes column
		// 0, beside EditOverlayY in column 1.
		global::Microsoft.UI.Xaml.Controls.NumberBox element187 = null; // NumberBox
		element187 = new global::Microsoft.UI.Xaml.Controls.NumberBox();
		this._component_187 = element187;
		this.__nameScope.RegisterName("EditOverlayX", element187);
		EditOverlayX = element187;
		// Value follows the two-step path ViewModel.EditSelectedOverlay.X, and that path is listed
		// so changes along it re-read the value. FallbackValue "0" becomes the double 0 when the
		// path yields nothing, for example when EditSelectedOverlay gives no object. Because the
		// binding is one way, typed edits reach code only through ValueChanged. NumberBox also
		// raises ValueChanged when the binding sets Value, so the handler sees both user input and
		// view-model refreshes.
		global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element187, global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, FallbackValue = "0"}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_168(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,(new string[]{@"ViewModel.EditSelectedOverlay.X"})))
);element187.ValueChanged += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.NumberBox, global::Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs>(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ1_StaPanΞ1_GriΞ0_NumBox_ValCha_ValueChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(element187, @"EditOverlayX");global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element187, @"Picture X position in pixels");
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element187, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		element187.CreationComplete();
#nullable restore
	}
	/// <summary>
	/// Initializes the EditOverlayY component.
	/// </summary>
	private void InitializeEditOverlayY()
	{
#nullable disable


		// The Y counterpart of EditOverlayX, identical apart from its column and bound path.
		global::Microsoft.UI.Xaml.Controls.NumberBox element188 = null; // NumberBox
		element188 = new global::Microsoft.UI.Xaml.Controls.NumberBox();
		this._component_188 = element188;
		this.__nameScope.RegisterName("EditOverlayY", element188);
		EditOverlayY = element188;
		// Column 1 places Y to the right of X, which takes the default column 0.
		global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(element188, 1);
		// Same pattern as X, with the path ViewModel.EditSelectedOverlay.Y and fallback 0. Its own
		// ValueChanged handler fires for both typed input and binding updates.
		global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding
		(element188, global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, (global::Microsoft.UI.Xaml.Data.BindingBase)global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, FallbackValue = "0"}, this, static (___b,___t)=>global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b,___t,___ctx =>{ if(___ctx is not global::GenieTake.App.MainWindow callbackTarget) return (false,(object)null); return GenieTake.App.MainWindow.TryGetInstance_xBind_169(callbackTarget, out global::System.Object result) ? (true, result) : (false, null); }
,null,(new string[]{@"ViewModel.EditSelectedOverlay.Y"})))
);element188.ValueChanged += new global::Windows.Foundation.TypedEventHandler<global::Microsoft.UI.Xaml.Controls.NumberBox, global::Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs>(new __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ1_StaPanΞ1_GriΞ1_NumBox_ValCha_ValueChanged_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)(object)this).WeakReference).Invoke);global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(element188, @"EditOverlayY");global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element188, @"Picture Y position in pixels");
		global::Uno.UI.FrameworkElementHelper.SetBaseUri(element188, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
		// The final step, as in every method here: set the base URI, then call CreationComplete
		// once all setup is done.
		element188.CreationComplete();
#nullable restore
	}
}
