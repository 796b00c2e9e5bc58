#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace GenieTake.App
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
        private partial class __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Generated code")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2111", Justification = "Generated code")]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTem
            {
                global::Microsoft.UI.Xaml.NameScope __nameScope = new global::Microsoft.UI.Xaml.NameScope();

                global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_0_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(isStrong: true);
                global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_1_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(isStrong: true);
                global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_2_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(isStrong: true);
                global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_3_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(isStrong: true);
                global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_4_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(isStrong: true);

                public __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTem()
                {
                }
            }

            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTemΞ0_GriΞ2_But_Cli_Click_Handler
            {
                private global::Uno.UI.DataBinding.ManagedWeakReference _owner;

                public __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTemΞ0_GriΞ2_But_Cli_Click_Handler(global::Uno.UI.DataBinding.ManagedWeakReference target)
                {
                    this._owner = target;
                }

                public void Invoke(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
                {
                    (this._owner.Target as global::GenieTake.App.MainWindow)?.OnRenameProjectClick(sender, e);
                }
            }

            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTemΞ0_GriΞ3_But_Cli_Click_Handler
            {
                private global::Uno.UI.DataBinding.ManagedWeakReference _owner;

                public __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTemΞ0_GriΞ3_But_Cli_Click_Handler(global::Uno.UI.DataBinding.ManagedWeakReference target)
                {
                    this._owner = target;
                }

                public void Invoke(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
                {
                    (this._owner.Target as global::GenieTake.App.MainWindow)?.OnDeleteProjectClick(sender, e);
                }
            }

            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Generated code")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2111", Justification = "Generated code")]
            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
            [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
            public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ5_LisVie_IteTemΞ0_DatTem 
            {
                [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
                private const string __baseUri_prefix_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///";
                [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
                private const string __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///Shared/MainWindow.xaml";

                object __ResourceOwner_1 ;

                global::Microsoft.UI.Xaml.UIElement __rootInstance = null;

            }
        }
    }
}

namespace GenieTake.App
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window 
    {

#pragma warning disable 0169 // The field is never used
#pragma warning disable 0649 // Default value is always used
#pragma warning restore 0169
#pragma warning restore 0649
    }
}
