/*
 * Configures the controls of the photo page's retry area, stage, straighten ruler and zoom bar,
 * each passed in already created. A typical Build method stores the control on __that, may
 * register it by name in fjh's name scope, places it in a grid cell, attaches handlers on fjh,
 * applies named brushes or styles, and sets automation and tooltip text. Visibility and text
 * bindings are one-way x:Bind paths under Photo, resolved from a PhotoView context through
 * TryGetInstance_xBind_21 to _24, so changes flow from Photo to the controls and never back. Every
 * element method ends with SetBaseUri then CreationComplete, after all other setup;
 * BuildListItemStyle only sets a style's base.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;


namespace GenieTake.App
{
    public sealed partial class PhotoView: global::Microsoft.UI.Xaml.Controls.UserControl
    {
        private sealed partial class LayoutBuilder
        {
            /// <summary>
            /// Puts the button in column 1 of its parent grid. The Click lambda discards sender and
            /// arguments and reads fjh.Photo when the click happens, not when the button is built,
            /// so whatever Photo is at that moment receives OnRetryAiClicked.
            /// </summary>
            internal void BuildRetryAiButton(Microsoft.UI.Xaml.Controls.Button __p1)
            {

				__that._component_41 = __p1;

				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1,1);
				// Event-based [EventHandler] registration
				__p1.Click += (s, e) => fjh.Photo.OnRetryAiClicked();

				// The style is looked up by key as a static resource, not as a theme resource; the
				// key must exist in the resources reachable through the global parse context.
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "PillAccentButtonStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoAiRetryButton");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				// Kept as the last step so the element is marked complete only once its field,
				// grid cell, handler, style and automation ID are all in place.
				__p1.CreationComplete();
            }

            /// <summary>
            /// The border is shown only while Photo.CanRetryAi says so; FallbackValue Collapsed
            /// keeps it hidden whenever that path cannot be resolved.
            /// </summary>
            internal void BuildRetryAiBorder(Microsoft.UI.Xaml.Controls.Border __p1)
            {

				__that._component_42 = __p1;

				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BackgroundProperty, "SkinSurface", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BorderBrushProperty, "SkinBorder", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				// Binding GenieTake.App.PhotoView.Photo.CanRetryAi
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay , FallbackValue = "Collapsed"}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider (___b, ___t, ___ctx =>
								{
									// The binding context must be a PhotoView; anything else,
									// including null, falls through to the empty tuple below.
									var ctx = ___ctx as PhotoView;
									if (ctx == null )
									{
										// Returning (false, null) means no value, so the binding
										// uses its Collapsed fallback instead of throwing.
										return (default, default);
									}
									// Whether Photo can be read is decided by
									// TryGetInstance_xBind_21; on false the binding again reports
									// no value and the fallback applies.
									return PhotoView.TryGetInstance_xBind_21(ctx, out var __inst)
										? (true, __inst)
										: (false, default);
								}, null, "Photo.CanRetryAi")));

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The stage border sits in row 1, between the row 0 above it and the zoom bar, which
            /// takes row 2.
            /// </summary>
            internal void BuildStage(Microsoft.UI.Xaml.Controls.Border __p1)
            {

				__that._component_43 = __p1;
				// Registered under "Stage" so name lookups find it, and also kept in __that.Stage
				// for direct access; both must point at the same border.
				fjh.__nameScope.RegisterName("Stage", __p1);
				__that.Stage = __p1;

				global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1,1);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BackgroundProperty, "SkinSurface2", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BorderBrushProperty, "SkinBorder", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				// Event-based [EventHandler] registration
				__p1.SizeChanged += fjh.OnCanvasSizeChanged;

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The ruler is kept only by name and in __that.Ruler, with no numbered component
            /// field.
            /// </summary>
            internal void BuildRuler(Microsoft.UI.Xaml.Controls.Slider __p1)
            {
				fjh.__nameScope.RegisterName("Ruler", __p1);

				__that.Ruler = __p1;
				// Event-based [EventHandler] registration
				__p1.ValueChanged += fjh.OnRulerValueChanged;
				// Event-based [EventHandler] registration
				__p1.DoubleTapped += fjh.OnRulerDoubleTapped;
				// Event-based [EventHandler] registration
				__p1.KeyUp += fjh.OnRulerKeyUp;
				// Event-based [EventHandler] registration
				__p1.PointerCaptureLost += fjh.OnRulerPointerCaptureLost;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoRuler");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Straighten");
				// The help text promises one-degree arrow-key steps and a double-click reset to 0;
				// the ValueChanged, KeyUp and DoubleTapped handlers on fjh must keep those
				// promises true.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, "Drag, or use the left and right arrow keys, to rotate by one degree. Double-click to go back to 0.");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// Angle readout in column 1, next to the ruler in the same grid.
            /// </summary>
            internal void BuildAngleText(Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {

				__that._component_44 = __p1;

				global::Microsoft.UI.Xaml.Controls.Grid.SetColumn((global::Microsoft.UI.Xaml.FrameworkElement)__p1,1);
				// Binding GenieTake.App.PhotoView.Photo.AngleText
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider (___b, ___t, ___ctx =>
								{
									var ctx = ___ctx as PhotoView;
									if (ctx == null )
									{
										return (default, default);
									}
									// Unlike the visibility bindings, this text binding has no
									// FallbackValue, so no text is supplied when Photo.AngleText
									// cannot be resolved.
									return PhotoView.TryGetInstance_xBind_22(ctx, out var __inst)
										? (true, __inst)
										: (false, default);
								}, null, "Photo.AngleText")));
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoAngleText");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The zoom-out button is not stored in any field; it is reached only through its Click
            /// handler.
            /// </summary>
            internal void BuildZoomOutButton(Microsoft.UI.Xaml.Controls.Button __p1)
            {
				// Event-based [EventHandler] registration
				__p1.Click += fjh.OnZoomOutClicked;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomOutButton");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Zoom out");
				// The tooltip names Ctrl+minus and Ctrl+wheel, but this method binds only Click;
				// those shortcuts must be handled by other code for the tooltip to hold.
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Zoom out (Ctrl+minus, or Ctrl+wheel)");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// Zoom percentage text, bound one-way to Photo.ZoomText, with no fallback value.
            /// </summary>
            internal void BuildZoomText(Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {

				__that._component_45 = __p1;

				// Binding GenieTake.App.PhotoView.Photo.ZoomText
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider (___b, ___t, ___ctx =>
								{
									var ctx = ___ctx as PhotoView;
									if (ctx == null )
									{
										return (default, default);
									}
									return PhotoView.TryGetInstance_xBind_23(ctx, out var __inst)
										? (true, __inst)
										: (false, default);
								}, null, "Photo.ZoomText")));
				global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinText", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomText");
				// Polite live setting lets screen readers announce each zoom text change without
				// interrupting what they are already reading.
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(__p1, global::Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The readout is a button, so clicking the shown zoom runs OnZoomReadoutClicked; it is
            /// stored in __that.ZoomReadout under the same name it is registered with.
            /// </summary>
            internal void BuildZoomReadout(Microsoft.UI.Xaml.Controls.Button __p1)
            {
				fjh.__nameScope.RegisterName("ZoomReadout", __p1);

				__that.ZoomReadout = __p1;
				// Event-based [EventHandler] registration
				__p1.Click += fjh.OnZoomReadoutClicked;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomTypeButton");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, "Type a zoom");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Zoom, in screen pixels. Click to type a zoom");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The zoom edit box is registered by name and stored in __that.ZoomEdit so the
            /// readout's handler and the edit handlers can both reach it.
            /// </summary>
            internal void BuildZoomEdit(Microsoft.UI.Xaml.Controls.TextBox __p1)
            {
				fjh.__nameScope.RegisterName("ZoomEdit", __p1);

				__that.ZoomEdit = __p1;
				// Event-based [EventHandler] registration
				__p1.KeyDown += fjh.OnZoomEditKeyDown;
				// Event-based [EventHandler] registration
				__p1.LostFocus += fjh.OnZoomEditLostFocus;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomEdit");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Zoom percent");
				// The tooltip gives "150%" as the input form; OnZoomEditKeyDown has to accept that
				// form for the hint to be accurate.
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Type a zoom such as 150%, then press Enter. Escape cancels");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// Zoom-in button, like zoom-out, held by no field and wired only through Click.
            /// </summary>
            internal void BuildZoomInButton(Microsoft.UI.Xaml.Controls.Button __p1)
            {
				// Event-based [EventHandler] registration
				__p1.Click += fjh.OnZoomInClicked;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomInButton");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Zoom in");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Zoom in (Ctrl+plus, or Ctrl+wheel)");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// Fit and actual-pixels buttons follow the same pattern: one Click handler each and a
            /// tooltip naming a Ctrl shortcut that is not bound here.
            /// </summary>
            internal void BuildZoomFitButton(Microsoft.UI.Xaml.Controls.Button __p1)
            {
				// Event-based [EventHandler] registration
				__p1.Click += fjh.OnZoomFitClicked;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomFitButton");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Fit to the window");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Fit to the window (Ctrl+0)");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            internal void BuildZoomActualButton(Microsoft.UI.Xaml.Controls.Button __p1)
            {
				// Event-based [EventHandler] registration
				__p1.Click += fjh.OnZoomActualClicked;

				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "PhotoZoomActualButton");
				global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Actual pixels");
				global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "Actual pixels (Ctrl+1)");

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The zoom bar takes row 2 and is bound to Photo.HasPicture, so it shows only while a
            /// picture is loaded and stays collapsed when the path cannot be read.
            /// </summary>
            internal void BuildZoomBar(Microsoft.UI.Xaml.Controls.Grid __p1)
            {

				__that._component_46 = __p1;

				global::Microsoft.UI.Xaml.Controls.Grid.SetRow((global::Microsoft.UI.Xaml.FrameworkElement)__p1,2);
				// Binding GenieTake.App.PhotoView.Photo.HasPicture
				global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay , FallbackValue = "Collapsed"}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider (___b, ___t, ___ctx =>
								{
									var ctx = ___ctx as PhotoView;
									if (ctx == null )
									{
										return (default, default);
									}
									return PhotoView.TryGetInstance_xBind_24(ctx, out var __inst)
										? (true, __inst)
										: (false, default);
								}, null, "Photo.HasPicture")));

				global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_PhotoView_bdf852b0d52fac51fc846bd3253ae4ab);
				__p1.CreationComplete();
            }

            /// <summary>
            /// The list item style builds on DefaultListViewItemStyle, resolved statically once, so
            /// it keeps every setter of the default item style unless it overrides one. As a Style
            /// and not an element it needs no base URI or CreationComplete call.
            /// </summary>
            internal void BuildListItemStyle(Microsoft.UI.Xaml.Style __p1)
            {

				__that._component_47 = __p1;

				__p1.BasedOn = (global::Microsoft.UI.Xaml.Style)(global::Uno.UI.ResourceResolverSingleton.Instance.ResolveResourceStatic("DefaultListViewItemStyle",typeof(global::Microsoft.UI.Xaml.Style), GlobalStaticResources.__ParseContext_));
            }
        }
    }
}
