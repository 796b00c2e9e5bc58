/*
 * Builds the main window's state indicator: four bordered panels, each with its own background
 * resource and a Visibility bound one way to ViewModel.Indicator, plus icons and text blocks in
 * matching foreground colours and a Grid named Indicator that carries the accessible announcement.
 * Each Instance_N method receives one element and keeps it in a _component field of the owning
 * window, reached through __that. It then wires any one-way x:Bind bindings, applies theme and
 * static resources, sets the base URI and calls CreationComplete last. Bound values come from
 * MainWindow's static TryGetInstance_xBind accessors, one per binding, which are read against the
 * window itself rather than a data context. No binding writes back, because every setter passed is
 * null.
 */
namespace GenieTake.App;
public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
{
    private sealed partial class __Read1MainWindowPzb0
    {
        /// <summary>
        /// Sets up the first indicator panel, whose background comes from LiveStateBackground and
        /// whose visibility follows ViewModel.Indicator through TryGetInstance_xBind_29.
        /// </summary>
        internal void Instance_2(global::Microsoft.UI.Xaml.Controls.Border __p1)
        {
            // Stores the Border on the window so the window can still reach this element after
            // construction.
            __that._component_60 = __p1;
            // The delegate is cast and called at once with a new OneWay Binding and the window as
            // target. SetBinding therefore receives whatever SetBindingXBindProvider returns for
            // that Binding, already wired to the accessor below.
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                // The getter returns (false, null) when the context is not a MainWindow or when
                // TryGetInstance_xBind_29 fails, so no value is supplied; otherwise it returns
                // (true, value). The null setter keeps the binding read-only, and the string array
                // names ViewModel.Indicator as the path the binding tracks.
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_29(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.Indicator"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                // OneWay means a change to ViewModel.Indicator updates Visibility, and the Border
                // never pushes a value back, which matches the null setter.
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            // Passing isThemeResourceExtension true makes this a theme lookup, so the brush is
            // resolved again when the app theme changes, unlike the static Style lookup two lines
            // down.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BackgroundProperty, "LiveStateBackground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            // All four panels share StateBorder, so changing that one resource restyles every
            // indicator border at once.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BorderBrushProperty, "StateBorder", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            // StateStyle is looked up as a static resource and, like StateBorder, is shared by all
            // four panels.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            // Gives the element the MainWindow base URI so that relative URIs on it resolve; every
            // element set up here gets the same one.
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            // Called last, once the field, the binding and every resource are in place.
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up an icon coloured by StandInStateForeground. Nothing here binds it, so only a
        /// theme change alters its look.
        /// </summary>
        internal void Instance_3(global::Microsoft.UI.Xaml.Controls.FontIcon __p1)
        {
            // Stored like the other elements so the window keeps a handle on this icon.
            __that._component_61 = __p1;
            // Foreground is set through IconElement, the base class that declares it for FontIcon.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty, "StandInStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up a label in StateLabelStyle with the StandInStateForeground colour; nothing here
        /// binds its Text.
        /// </summary>
        internal void Instance_4(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
        {
            __that._component_62 = __p1;
            // StateLabelStyle is shared with the Switching and Unavailable labels; only the
            // foreground brush differs between them.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateLabelStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "StandInStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up a detail line in the StandIn colour whose Text is bound one way to
        /// ViewModel.IndicatorDetail through TryGetInstance_xBind_30.
        /// </summary>
        internal void Instance_5(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
        {
            __that._component_63 = __p1;
            // Uses the same bind-and-invoke pattern as the panel visibility but targets
            // TextBlock.TextProperty; when the getter reports false, no text value is supplied.
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                // Three detail blocks bind ViewModel.IndicatorDetail, and each reads it through
                // its own accessor (30, 32 and 35).
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_30(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.IndicatorDetail"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                // OneWay: the text follows IndicatorDetail and is never pushed back.
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            // Detail text gets no style, unlike the labels, so only its foreground comes from
            // resources.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "StandInStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the StandIn panel. It is built like the first panel but uses
        /// StandInStateBackground and takes its visibility from TryGetInstance_xBind_31.
        /// </summary>
        internal void Instance_6(global::Microsoft.UI.Xaml.Controls.Border __p1)
        {
            __that._component_64 = __p1;
            // All four Visibility bindings share the ViewModel.Indicator path; they differ only in
            // the accessor each calls (29, 31, 33 and 36).
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_31(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.Indicator"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            // Background is the only resource that differs between panels; the border brush and
            // the style stay shared.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BackgroundProperty, "StandInStateBackground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BorderBrushProperty, "StateBorder", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the icon for the Switching state, coloured by SwitchingStateForeground.
        /// </summary>
        internal void Instance_7(global::Microsoft.UI.Xaml.Controls.FontIcon __p1)
        {
            __that._component_65 = __p1;
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty, "SwitchingStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the Switching label, styled like the StandIn label but with the Switching
        /// foreground; its Text is not bound here.
        /// </summary>
        internal void Instance_8(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
        {
            __that._component_66 = __p1;
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateLabelStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SwitchingStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the Switching detail text, bound one way to ViewModel.IndicatorDetail through
        /// TryGetInstance_xBind_32.
        /// </summary>
        internal void Instance_9(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
        {
            __that._component_67 = __p1;
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                // If the context is not a MainWindow or accessor 32 fails, the getter returns
                // (false, null) and no text is supplied.
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_32(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.IndicatorDetail"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            // Uses the same colour resource as the Switching icon and label, so all three change
            // together when SwitchingStateForeground is edited.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SwitchingStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the Switching panel, with background SwitchingStateBackground and visibility
        /// taken from TryGetInstance_xBind_33.
        /// </summary>
        internal void Instance_10(global::Microsoft.UI.Xaml.Controls.Border __p1)
        {
            __that._component_68 = __p1;
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_33(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.Indicator"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            // A panel's background resource has the same state prefix as the foreground of its
            // matching icon and text, which keeps each panel's colours together.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BackgroundProperty, "SwitchingStateBackground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BorderBrushProperty, "StateBorder", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the icon for the Unavailable state, coloured by UnavailableStateForeground.
        /// </summary>
        internal void Instance_11(global::Microsoft.UI.Xaml.Controls.FontIcon __p1)
        {
            __that._component_69 = __p1;
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.IconElement.ForegroundProperty, "UnavailableStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Unlike the StandIn and Switching labels, this label binds its Text one way to
        /// ViewModel.IndicatorText through TryGetInstance_xBind_34, so its wording can change with
        /// the view model.
        /// </summary>
        internal void Instance_12(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
        {
            __that._component_70 = __p1;
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                // The path here is ViewModel.IndicatorText, the only binding in this set that
                // reads that property.
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_34(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.IndicatorText"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            // The style and foreground are applied after the binding. The binding supplies only
            // Text, so they set different properties.
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateLabelStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "UnavailableStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the Unavailable detail text, bound one way to ViewModel.IndicatorDetail through
        /// TryGetInstance_xBind_35.
        /// </summary>
        internal void Instance_13(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
        {
            __that._component_71 = __p1;
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_35(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.IndicatorDetail"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "UnavailableStateForeground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the Unavailable panel, with background UnavailableStateBackground and visibility
        /// taken from TryGetInstance_xBind_36.
        /// </summary>
        internal void Instance_14(global::Microsoft.UI.Xaml.Controls.Border __p1)
        {
            __that._component_72 = __p1;
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                // Like the other three panels, this one observes ViewModel.Indicator; only
                // accessor 36 makes it different.
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_36(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.Indicator"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BackgroundProperty, "UnavailableStateBackground", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.Border.BorderBrushProperty, "StateBorder", isThemeResourceExtension: true, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "StateStyle", isThemeResourceExtension: false, isHotReloadSupported: false, context: GlobalStaticResources.__ParseContext_);
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            __p1.CreationComplete();
        }
        /// <summary>
        /// Sets up the Grid named Indicator, which holds the live-region setting, the automation id
        /// and the bound accessible name for screen readers and UI automation.
        /// </summary>
        internal void Instance_18(global::Microsoft.UI.Xaml.Controls.Grid __p1)
        {
            __that._component_73 = __p1;
            // Registering the name in the name scope lets FindName locate this Grid as Indicator;
            // the next line also exposes it through the window's Indicator field.
            edc.__nameScope.RegisterName("Indicator", __p1);
            __that.Indicator = __p1;
            // Assertive marks the Grid as a live region whose changes should be announced
            // promptly, ahead of other speech; the text read is the Name bound below.
            global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(__p1, global::Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Assertive);
            // StateIndicator is a fixed automation id, so UI automation can find the Grid whatever
            // text is shown.
            global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "StateIndicator");
            // AutomationProperties.Name is bound one way to ViewModel.IndicatorAnnouncement
            // through TryGetInstance_xBind_37, so the accessible name follows the view model
            // rather than the visible labels.
            global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, ((global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApplyWithParamHandler)delegate (global::Microsoft.UI.Xaml.Data.Binding ___b, object ___t)
            {
                return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, (global::System.Func<object, global::System.ValueTuple<bool, object?>>)((object ___ctx) =>
                { if (___ctx is not global::GenieTake.App.MainWindow ___self) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_37(___self, out var ___value)) { return (false, null); } return (true, ___value); }), (global::System.Action<object, object?>?)null, new global::System.String[]{"ViewModel.IndicatorAnnouncement"});
            }
            )(new global::Microsoft.UI.Xaml.Data.Binding()
            {
                // OneWay like every binding set up here, so the Grid never writes the announcement
                // back.
                Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay
            }, __that));
            global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
            // Called after the name registration, automation settings and binding are all in
            // place.
            __p1.CreationComplete();
        }
    }
}
