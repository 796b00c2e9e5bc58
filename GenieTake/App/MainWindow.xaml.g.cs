#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace GenieTake.App
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        private sealed partial class ContentBuilder
        {
            internal void SetUpEditBlurAreaPanel(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
            {
                __that._component_197 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_177(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditBlurAreaOn")));
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditBlurStatus(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                __that._component_198 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_178(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditBlurStatus")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "EditBlurStatus");
global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(__p1, global::Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditBlurProgress(global::Microsoft.UI.Xaml.Controls.ProgressBar __p1)
            {
                __that._component_199 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_179(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditBlurProgress")));
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_180(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditBlurring")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Blur progress");
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditBlurCancelButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                __that._component_200 = __p1;

                __p1.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(new global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ2_StaPanΞ2_StaPanΞ2_But_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference).Invoke);
global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_181(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditBlurring")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "EditBlurCancel");
global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Cancel the blur");
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditBlurStatusPanel(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
            {
                __that._component_201 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, FallbackValue = "Collapsed"}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_182(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditBlurStatus")));
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditBlurPanel(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
            {
				edc.__nameScope.RegisterName("EditBlurPanel", __p1);
                __that.EditBlurPanel = __p1;
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
                __p1.CreationComplete();
            }
            internal void SetUpEditExportStatus(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                __that._component_202 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_183(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditExportStatus")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "EditExportStatus");
global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(__p1, global::Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditExportProgress(global::Microsoft.UI.Xaml.Controls.ProgressBar __p1)
            {
                __that._component_203 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_184(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditExportProgress")));
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_185(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditExporting")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Export progress");
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditExportCancelButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                __that._component_204 = __p1;

                __p1.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(new global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ3_StaPanΞ2_StaPanΞ0_But_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference).Invoke);
global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_186(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditExporting")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "EditExportCancel");
global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Cancel export");
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditExportOpenFolderButton(global::Microsoft.UI.Xaml.Controls.Button __p1)
            {
                __that._component_205 = __p1;

                __p1.Click += new global::Microsoft.UI.Xaml.RoutedEventHandler(new global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ6_StaPanΞ3_StaPanΞ2_StaPanΞ1_But_Cli_Click_Handler(((global::Uno.UI.DataBinding.IWeakReferenceProvider)edc).WeakReference).Invoke);
global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, FallbackValue = "Collapsed"}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_187(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditExportedFile")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "EditExportOpenFolder");
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpEditExportPanel(global::Microsoft.UI.Xaml.Controls.StackPanel __p1)
            {
                __that._component_206 = __p1;

				edc.__nameScope.RegisterName("EditExportPanel", __p1);
                __that.EditExportPanel = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, FallbackValue = "Collapsed"}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_188(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.EditExportStatus")));
global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
                __p1.CreationComplete();
            }
            internal void SetUpShrinkStatus(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
            {
                __that._component_207 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_189(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.ShrinkStatus")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "ShrinkStatus");
global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetLiveSetting(__p1, global::Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
            internal void SetUpShrinkProgress(global::Microsoft.UI.Xaml.Controls.ProgressBar __p1)
            {
                __that._component_208 = __p1;

                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase.ValueProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_190(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.ShrinkProgress")));
                global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding{Mode= global::Microsoft.UI.Xaml.Data.BindingMode.OneWay}, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider( ___b,___t, ___ctx => (___ctx as global::GenieTake.App.MainWindow) is { } ___target && global::GenieTake.App.MainWindow.TryGetInstance_xBind_191(___target, out var ___value) ? ((true, ___value)) : default, default, "ViewModel.Shrinking")));
                global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Shrink progress");
                global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);

				__p1.CreationComplete();
            }
        }
    }
}
