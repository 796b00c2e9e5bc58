/*
 * Sets up the six tool toggles of the photo options panel: text, pen, highlighter, arrow,
 * rectangle and ellipse. Each `_component_N_Set` method receives one ToggleButton, stores it on
 * `__that` and registers it by name in `gde`'s name scope, then places it in a grid cell. It then
 * wires a Click handler that reaches `gde` only through a weak reference, and binds IsChecked and
 * IsEnabled one-way to view properties. Last come the automation, tooltip and base-URI settings
 * and a final CreationComplete call. The six methods share one pattern and differ only in field,
 * name, cell, handler type, bound paths and text.
 */
#pragma warning disable 162
#pragma warning disable 219

namespace GenieTake.App
{
    
    public  sealed partial class PhotoOptionsView : global::Microsoft.UI.Xaml.Controls.UserControl
	{
		private sealed partial class LayoutBuilder
		{
			/// <summary>
			/// Sets up the text tool toggle. The steps run in a fixed order: store and name the
			/// button, place it, hook the click, bind its state, set its accessibility text, then
			/// call CreationComplete once everything else is in place.
			/// </summary>
			internal void _component_18_Set(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				// The button is kept three ways: in `_component_18`, under the name "TextToggle"
				// in `gde`'s name scope, and in the `TextToggle` property. Renaming one without
				// the others leaves name lookup and direct property access pointing at different
				// things.
				__that._component_18 = __p1;
				gde.__nameScope.RegisterName("TextToggle", (object)__p1);
				__that.TextToggle = __p1;
				// Row 1, with no column set, so the button takes the grid's default column 0. It
				// sits left of the pen (column 1) and highlighter (column 2) toggles in the same
				// row.
				global::Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 1);
				
				// The handler object gets `gde`'s weak reference rather than `gde` itself, so the
				// button's Click subscription does not hold `gde` strongly. Each toggle builds its
				// own handler type.
				var p = new global::GenieTake.App.PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ3_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += p.Invoke;
				
				// IsChecked follows the view one-way. Changes flow from the source path to the
				// button only, never back through this binding. If the value cannot be resolved,
				// the FallbackValue "False" leaves the toggle unchecked.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					// The provider resolves its source only when the context is a PhotoOptionsView
					// and `TryGetInstance_xBind_19` succeeds. Any other context, or a failed
					// lookup, goes to the (false, null) result below.
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_19(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					// (false, null) reports that no source exists, so the binding shows its
					// fallback instead of a value. The path list after this lambda,
					// "Photo.IsTextOn", is the property chain the binding follows.
					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.IsTextOn",}))
				)));
				// IsEnabled is bound to "Photo.HasPicture" through `TryGetInstance_xBind_20`,
				// again one-way with fallback "False". The toggle therefore starts disabled
				// whenever the source cannot be resolved.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_20(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.HasPicture",}))
				)));
				// The automation id "PhotoTextToggle" gives UI automation a fixed handle for this
				// button, apart from its XAML name.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, @"PhotoTextToggle");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, @"Text (T)");
				// AcceleratorKey only describes the shortcut to assistive technology and does not
				// make "T" work as a key by itself. The tooltip text "Text (T)" repeats the same
				// letter, so a key change needs both updated.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1, @"T");
				// The help text tells assistive technology how to use the tool once it is on.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, @"Click the picture where the text starts, then type it. Ctrl+V pastes copied text, such as from Grab text.");
				// The base URI is the one shared by every toggle here. Relative resource
				// references made from this button resolve against it.
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				// Called only after every property, binding and handler is set, so it marks the
				// end of this button's setup.
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the pen tool toggle in the same order as the text toggle, storing it in
			/// `_component_19` and as "PenToggle".
			/// </summary>
			internal void _component_19_Set(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				__that._component_19 = __p1;
				gde.__nameScope.RegisterName("PenToggle", (object)__p1);
				__that.PenToggle = __p1;
				global::Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 1);
				// Row 1, column 1: the middle cell between the text and highlighter toggles.
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(__p1, 1);
				
				// A separate handler type serves the pen button, again holding `gde` only through
				// its weak reference.
				var p = new global::GenieTake.App.PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ4_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += p.Invoke;
				
				// Checked state comes one-way from "Photo.IsPenOn" via `TryGetInstance_xBind_21`.
				// It falls back to "False" when that lookup fails or the context is not a
				// PhotoOptionsView.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_21(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.IsPenOn",}))
				)));
				// Enabled state uses the same "Photo.HasPicture" path as every other toggle, here
				// through `TryGetInstance_xBind_22`.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_22(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.HasPicture",}))
				)));
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, @"PhotoPenToggle");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, @"Pen (P)");
				// "P" is only announced to assistive technology and matches the "Pen (P)" tooltip.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1, @"P");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, @"Drag on the picture to draw freehand.");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				// Finishes the pen button's setup after all its settings are applied.
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the highlighter toggle, stored in `_component_20` and registered as
			/// "HighlighterToggle".
			/// </summary>
			internal void _component_20_Set(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				__that._component_20 = __p1;
				gde.__nameScope.RegisterName("HighlighterToggle", (object)__p1);
				__that.HighlighterToggle = __p1;
				global::Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 1);
				// Row 1, column 2: the right end of the first tool row.
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(__p1, 2);
				
				// Its own Click handler type is built from the same weak reference to `gde`.
				var p = new global::GenieTake.App.PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ5_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += p.Invoke;
				
				// Checked state comes one-way from "Photo.IsHighlighterOn" via
				// `TryGetInstance_xBind_23`, with "False" as fallback.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_23(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.IsHighlighterOn",}))
				)));
				// Enabled state follows "Photo.HasPicture" via `TryGetInstance_xBind_24`.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_24(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.HasPicture",}))
				)));
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, @"PhotoHighlighterToggle");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, @"Highlighter (H)");
				// "H" here and in the "Highlighter (H)" tooltip must be changed together.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1, @"H");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, @"Drag over text to highlight it with a wide see-through pen.");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the arrow toggle, stored in `_component_21` and registered as "ArrowToggle".
			/// </summary>
			internal void _component_21_Set(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				__that._component_21 = __p1;
				gde.__nameScope.RegisterName("ArrowToggle", (object)__p1);
				__that.ArrowToggle = __p1;
				// Row 2 with no column set, so column 0: the start of the second tool row, below
				// the text toggle.
				global::Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 2);
				
				// A distinct handler type is wired to the arrow button's Click through the weak
				// reference to `gde`.
				var p = new global::GenieTake.App.PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ6_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += p.Invoke;
				
				// Checked state is bound one-way to "Photo.IsArrowOn" via
				// `TryGetInstance_xBind_25`, falling back to "False".
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_25(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.IsArrowOn",}))
				)));
				// Enabled state follows "Photo.HasPicture" via `TryGetInstance_xBind_26`.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_26(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.HasPicture",}))
				)));
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, @"PhotoArrowToggle");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, @"Arrow (A)");
				// "A" is announced only, matching the "Arrow (A)" tooltip.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1, @"A");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, @"Drag from where the arrow starts to where it points.");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the rectangle toggle, stored in `_component_22` and registered as
			/// "RectangleToggle".
			/// </summary>
			internal void _component_22_Set(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				__that._component_22 = __p1;
				gde.__nameScope.RegisterName("RectangleToggle", (object)__p1);
				__that.RectangleToggle = __p1;
				global::Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 2);
				// Row 2, column 1: the middle of the second tool row, below the pen toggle.
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(__p1, 1);
				
				var p = new global::GenieTake.App.PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ7_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += p.Invoke;
				
				// Checked state is bound one-way to "Photo.IsRectangleOn" via
				// `TryGetInstance_xBind_27`, with fallback "False".
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_27(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.IsRectangleOn",}))
				)));
				// Enabled state follows "Photo.HasPicture" via `TryGetInstance_xBind_28`.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_28(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.HasPicture",}))
				)));
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, @"PhotoRectangleToggle");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, @"Rectangle (R)");
				// "R" is announced only and matches the "Rectangle (R)" tooltip.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1, @"R");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, @"Drag from one corner to the other to draw a rectangle's outline.");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				__p1.CreationComplete();
			}
			/// <summary>
			/// Sets up the ellipse toggle, stored in `_component_23` and registered as
			/// "EllipseToggle".
			/// </summary>
			internal void _component_23_Set(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton __p1)
			{
				__that._component_23 = __p1;
				gde.__nameScope.RegisterName("EllipseToggle", (object)__p1);
				__that.EllipseToggle = __p1;
				global::Microsoft.UI.Xaml.Controls.Grid.SetRow(__p1, 2);
				// Row 2, column 2: the last cell, filling the second tool row to three buttons,
				// the same as the first.
				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(__p1, 2);
				
				// The ellipse button gets its own handler type, again reaching `gde` only through
				// the weak reference.
				var p = new global::GenieTake.App.PhotoOptionsView.__PhotoOptionsView_cd728f440bb7d71a3499713dd7681020.__UseConΞ0_ScrVieΞ0_StaPanΞ5_BorΞ0_StaPanΞ0_GriΞ8_TogBut_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)gde).WeakReference);
				__p1.Click += p.Invoke;
				
				// Checked state is bound one-way to "Photo.IsEllipseOn" via
				// `TryGetInstance_xBind_29`, falling back to "False".
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_29(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.IsEllipseOn",}))
				)));
				// Enabled state follows "Photo.HasPicture" via `TryGetInstance_xBind_30`. All six
				// toggles share this path, so they are all enabled or all disabled together.
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding() {Mode =                
				global::Microsoft.UI.Xaml.Data.BindingMode.OneWay,
				FallbackValue =                
				(object)(@"False"),
				}, __that, static (___b, ___t) => 				
				global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t,
				___ctx => 
				{
					if (___ctx is PhotoOptionsView ctx)
					{
						if (global::GenieTake.App.PhotoOptionsView.TryGetInstance_xBind_30(ctx, out var instance))
						{
							return (true, instance);
						}
					}

					return (false, null);
				}, null, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Concat(global::System.Linq.Enumerable.Empty<string>(), new[]{"Photo.HasPicture",}))
				)));
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, @"PhotoEllipseToggle");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, @"Ellipse (E)");
				// "E" is announced only, matching the "Ellipse (E)" tooltip.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAcceleratorKey(__p1, @"E");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, @"Drag across what to ring with an ellipse.");
				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoOptionsView_cd728f440bb7d71a3499713dd7681020);
				// Completes the ellipse button, the last of the six toggles set up here.
				__p1.CreationComplete();
			}
        }
    }
}
#pragma warning restore 219
#pragma warning restore 162
