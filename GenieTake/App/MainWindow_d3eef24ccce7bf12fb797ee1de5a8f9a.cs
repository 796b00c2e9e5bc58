/*
 * Builds two templates for MainWindow's layout: a Button created for each PetActionItem, and a
 * WrapPanel used as the panel that lays those items out. The button builder creates the element
 * and gives it five one-time bindings, each read from the item set as the button's data context.
 * It sends Click through a weak-reference handler to MainWindow.OnPetActionClick, and hooks
 * Loading to reapply bindings and Unloaded to suspend them. Both Build methods give the new root a
 * NameScope if it has none, then register the builder object on the element. A third template
 * class holds only owner, root and base-URI fields.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace GenieTake.App
{
	public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
	{
		private partial class __MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a
		{
			/// <summary>
			/// Sends a button's Click to MainWindow through a weak reference, so the event
			/// subscription does not hold the window by a strong reference.
			/// </summary>
			public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ4_StaPanΞ1_StaPanΞ0_BorΞ0_StaPanΞ1_IteCon_IteTemΞ0_DatTemΞ0_But_Cli_Click_Handler
			{
				/// <summary>
				/// Set once by the constructor; its Target is read again on every click.
				/// </summary>
				private global::Uno.UI.DataBinding.ManagedWeakReference hzf;

				public __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ4_StaPanΞ1_StaPanΞ0_BorΞ0_StaPanΞ1_IteCon_IteTemΞ0_DatTemΞ0_But_Cli_Click_Handler(global::Uno.UI.DataBinding.ManagedWeakReference target) => hzf = target;

				/// <summary>
				/// If Target is null or is not a MainWindow, the as-cast gives null and the ?.
				/// turns the click into a no-op.
				/// </summary>
				public void Invoke(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e) => (hzf.Target as global::GenieTake.App.MainWindow)?.OnPetActionClick(sender, e);
			}

			/// <summary>
			/// Builds the Button for one PetActionItem; _component_0 keeps that button so the
			/// Loading and Unloaded handlers can reach it later.
			/// </summary>
			[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Generated code")]
			[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2111", Justification = "Generated code")]
			[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
			[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
			public class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ4_StaPanΞ1_StaPanΞ0_BorΞ0_StaPanΞ1_IteCon_IteTemΞ0_DatTem
			{
				/// <summary>
				/// Stored by Build. The Click wiring casts it to IWeakReferenceProvider and reads
				/// WeakReference, so an owner without that interface fails with a
				/// NullReferenceException during construction.
				/// </summary>
				private object __ResourceOwner_1;

				/// <summary>
				/// The element that Build returns, replaced on every Build call.
				/// </summary>
				private global::Microsoft.UI.Xaml.UIElement __rootInstance;


				[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
				private const string __baseUri_prefix_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///";

				/// <summary>
				/// Given to the button through SetBaseUri inside the construction callback.
				/// </summary>
				[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
				private const string __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///Shared/MainWindow.xaml";

				/// <summary>
				/// Attached to the root only when the root has no scope yet.
				/// </summary>
				private global::Microsoft.UI.Xaml.NameScope? __nameScope = new global::Microsoft.UI.Xaml.NameScope();

				/// <summary>
				/// Backed by the ComponentHolder below rather than a plain field; the getter casts
				/// the holder's Instance back to Button.
				/// </summary>
				private global::Microsoft.UI.Xaml.Controls.Button _component_0 {
					get => (global::Microsoft.UI.Xaml.Controls.Button)_component_0_Holder.Instance;
					set => _component_0_Holder.Instance = value;
				}
				/// <summary>
				/// Created along with the builder, before Build runs, so the callback can assign
				/// _component_0 through it.
				/// </summary>
				private global::Microsoft.UI.Xaml.Markup.ComponentHolder _component_0_Holder = new global::Microsoft.UI.Xaml.Markup.ComponentHolder(isRoot: true);

				/// <summary>
				/// Creates the button and runs a callback on it that registers it with the settings
				/// and stores it. The callback then binds Content, Tag, ToolTip, automation Name
				/// and HelpText, subscribes Click through a handler made from the owner's
				/// WeakReference, sets the base URI and calls CreationComplete. The result goes
				/// through __PreserveProperties, gets its lifetime hooks and name scope, and is
				/// returned.
				/// </summary>
				public global::Microsoft.UI.Xaml.UIElement Build(object __ResourceOwner_1, global::Uno.UI.TemplateMaterializationSettings __settings)
				{
					// Local copy of this that the construction callback uses to store the button.
					var __that = this;
					this.__ResourceOwner_1 = __ResourceOwner_1;
					// XamlApply runs the callback on the new button and returns it, and
					// __PreserveProperties receives that result before it becomes the root.
					__rootInstance = global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.GlobalStaticResources.__PreserveProperties(global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9aXamlApplyExtensions.MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a_XamlApply(new global::Microsoft.UI.Xaml.Controls.Button
					{
						// Marks the button as still being built while the callback runs; the
						// callback ends with CreationComplete.
						IsParsing = true
					}	, 
					(global::Microsoft.UI.Xaml.Controls.Button __p1) =>
					{
						global::Uno.UI.Helpers.MarkupHelper.OnTemplateMemberCreated(__p1, __settings);
						__that._component_0 = __p1;
						// Content gets the item's Title. The provider returns (default, null) when
						// the context is not a PetActionItem, for example a null data context, and
						// (true, value) otherwise.
						global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.ContentControl.ContentProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding()
						{
							// One-time mode: the value is taken when the binding is evaluated and
							// is not tracked afterwards.
							Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime
						}	, 
						(___b) =>
						{
							return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, null, (___ctx) =>
							{
								// A null or differently typed context fails this pattern test, so
								// the binding gets no value.
								if(___ctx is not global::GenieTake.App.ViewModels.PetActionItem ___tctx)
								{
									return (default, null);
								}
								// Every TryGetInstance helper here returns true, so this branch is
								// never taken with the current helpers.
								if(!TryGetInstance_xBind_310(___tctx, out var instance))
								{
									return (default, null);
								}
								return (true, instance);
							} , null, null);
						}));
						// Tag gets the item's Name. The Click handler receives this button as
						// sender, so the Name goes along with each click.
						global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.FrameworkElement.TagProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding()
						{
							Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime
						}	, 
						(___b) =>
						{
							return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, null, (___ctx) =>
							{
								if(___ctx is not global::GenieTake.App.ViewModels.PetActionItem ___tctx)
								{
									return (default, null);
								}
								if(!TryGetInstance_xBind_311(___tctx, out var instance))
								{
									return (default, null);
								}
								return (true, instance);
							} , null, null);
						}));
						((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)__p1).Click += new global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.__WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ4_StaPanΞ1_StaPanΞ0_BorΞ0_StaPanΞ1_IteCon_IteTemΞ0_DatTemΞ0_But_Cli_Click_Handler((__ResourceOwner_1 as global::Uno.UI.DataBinding.IWeakReferenceProvider).WeakReference).Invoke;
						// ToolTip shows the item's Hotkey.
						global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding()
						{
							Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime
						}	, 
						(___b) =>
						{
							return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, null, (___ctx) =>
							{
								if(___ctx is not global::GenieTake.App.ViewModels.PetActionItem ___tctx)
								{
									return (default, null);
								}
								if(!TryGetInstance_xBind_312(___tctx, out var instance))
								{
									return (default, null);
								}
								return (true, instance);
							} , null, null);
						}));
						// The automation Name uses Title, the same value the button shows as
						// Content.
						global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Automation.AutomationProperties.NameProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding()
						{
							Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime
						}	, 
						(___b) =>
						{
							return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, null, (___ctx) =>
							{
								if(___ctx is not global::GenieTake.App.ViewModels.PetActionItem ___tctx)
								{
									return (default, null);
								}
								if(!TryGetInstance_xBind_313(___tctx, out var instance))
								{
									return (default, null);
								}
								return (true, instance);
							} , null, null);
						}));
						// The automation HelpText uses Hotkey, the same value the ToolTip shows.
						global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Automation.AutomationProperties.HelpTextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding()
						{
							Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneTime
						}	, 
						(___b) =>
						{
							return global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, null, (___ctx) =>
							{
								if(___ctx is not global::GenieTake.App.ViewModels.PetActionItem ___tctx)
								{
									return (default, null);
								}
								if(!TryGetInstance_xBind_314(___tctx, out var instance))
								{
									return (default, null);
								}
								return (true, instance);
							} , null, null);
						}));
						global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
						// Runs last, after every binding and the Click subscription are in place.
						__p1.CreationComplete();
					}));

					// The pair of handlers refreshes bindings each time the button loads and
					// suspends them when it unloads; this is skipped if the root is not a
					// FrameworkElement.
					if(__rootInstance is global::Microsoft.UI.Xaml.FrameworkElement fe)
					{
						fe.Loading += __UpdateBindingsAndResources;
						fe.Unloaded += __StopTracking;
					}
					if(__rootInstance is global::Microsoft.UI.Xaml.DependencyObject __depObject)
					{
						// An existing name scope is kept and never replaced.
						if(global::Microsoft.UI.Xaml.NameScope.GetNameScope(__depObject) == null)
						{
							global::Microsoft.UI.Xaml.NameScope.SetNameScope(__depObject, __nameScope);
							__nameScope.Owner = __depObject;
						}
						// Registers this builder object on the element through AddObjectReference.
						global::Uno.UI.FrameworkElementHelper.AddObjectReference(__depObject, this);
					}
					return __rootInstance;
				}

				/// <summary>
				/// Runs on every Loading, so a button that is unloaded and then loaded again gets
				/// its resource and x:Bind bindings reapplied.
				/// </summary>
				private void __UpdateBindingsAndResources(global::Microsoft.UI.Xaml.FrameworkElement s, object e)
				{
					global::Uno.UI.Xaml.BindingHelper.UpdateResourceBindings(_component_0);
					global::Uno.UI.Xaml.BindingHelper.ApplyXBind(_component_0);
				}

				/// <summary>
				/// The counterpart of __UpdateBindingsAndResources: x:Bind stays suspended from
				/// Unloaded until the next Loading.
				/// </summary>
				private void __StopTracking(object s, global::Microsoft.UI.Xaml.RoutedEventArgs e) => global::Uno.UI.Xaml.BindingHelper.SuspendXBind(_component_0);

				/// <summary>
				/// Each helper reads one property of the item and reports success. They map as
				/// follows: 310 Title to Content, 311 Name to Tag, 312 Hotkey to ToolTip, 313 Title
				/// to the automation name, and 314 Hotkey to the help text.
				/// </summary>
				private static bool TryGetInstance_xBind_310(global::GenieTake.App.ViewModels.PetActionItem ___tctx, out object o)
				{
					o = default;
					o = ___tctx.Title;

					return true;
				}

				/// <summary>
				/// Supplies the Name stored in the button's Tag.
				/// </summary>
				private static bool TryGetInstance_xBind_311(global::GenieTake.App.ViewModels.PetActionItem ___tctx, out object o)
				{
					o = default;
					o = ___tctx.Name;

					return true;
				}

				/// <summary>
				/// Supplies the Hotkey used as ToolTip.
				/// </summary>
				private static bool TryGetInstance_xBind_312(global::GenieTake.App.ViewModels.PetActionItem ___tctx, out object o)
				{
					o = default;
					o = ___tctx.Hotkey;

					return true;
				}

				/// <summary>
				/// Supplies Title again, for the automation name.
				/// </summary>
				private static bool TryGetInstance_xBind_313(global::GenieTake.App.ViewModels.PetActionItem ___tctx, out object o)
				{
					o = default;
					o = ___tctx.Title;

					return true;
				}

				/// <summary>
				/// Supplies Hotkey again, for the automation help text.
				/// </summary>
				private static bool TryGetInstance_xBind_314(global::GenieTake.App.ViewModels.PetActionItem ___tctx, out object o)
				{
					o = default;
					o = ___tctx.Hotkey;

					return true;
				}
			}

			[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Generated code")]
			[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2111", Justification = "Generated code")]
			[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
			[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
			public partial class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ4_GriΞ0_GriΞ2_LisVie_IteTemΞ0_DatTem
			{
				/// <summary>
				/// Owner object stored for this list item template, in the same way as the button
				/// template.
				/// </summary>
				private object __ResourceOwner_1;

				private global::Microsoft.UI.Xaml.UIElement __rootInstance;

				[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
				private const string __baseUri_prefix_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///";

				[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
				private const string __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a = "ms-appx:///Shared/MainWindow.xaml";
			}

			public partial class __WinΞ0_GriΞ1_GriΞ3_BorΞ0_GriΞ1_GriΞ1_GriΞ0_ScrVieΞ0_StaPanΞ4_StaPanΞ1_StaPanΞ0_BorΞ0_StaPanΞ1_IteCon_ItePanΞ0_ItePanTem
			{
				/// <summary>
				/// Name scope for the WrapPanel root, used only if the panel has none of its own.
				/// </summary>
				private global::Microsoft.UI.Xaml.NameScope? __nameScope = new global::Microsoft.UI.Xaml.NameScope();

				/// <summary>
				/// Builds the items panel: a WrapPanel with no bindings or events. So unlike the
				/// button builder it adds no Loading or Unloaded hooks, only the base URI, the name
				/// scope and the object reference.
				/// </summary>
				public global::Microsoft.UI.Xaml.UIElement Build(object __ResourceOwner_1, global::Uno.UI.TemplateMaterializationSettings __settings)
				{
					this.__ResourceOwner_1 = __ResourceOwner_1;
					__rootInstance = global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.GlobalStaticResources.__PreserveProperties(global::GenieTake.App.MainWindow.__MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a.MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9aXamlApplyExtensions.MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a_XamlApply(new global::Microsoft.UI.Xaml.Controls.WrapPanel
					{
						// A spacing of 6 is set in the initializer, together with the construction
						// flag.
						IsParsing = true,
						Spacing = 6d
					}	, 
					(global::Microsoft.UI.Xaml.Controls.WrapPanel __p1) =>
					{
						global::Uno.UI.Helpers.MarkupHelper.OnTemplateMemberCreated(__p1, __settings);
						// The URI is written out here as a literal instead of coming from a
						// constant, but it is the same value as in the button template.
						global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, "ms-appx:///Shared/MainWindow.xaml");
						__p1.CreationComplete();
					}));

					// Same name-scope rule as the button: a scope is assigned only when the panel
					// has none.
					if(__rootInstance is global::Microsoft.UI.Xaml.DependencyObject __depObject)
					{
						if(global::Microsoft.UI.Xaml.NameScope.GetNameScope(__depObject) == null)
						{
							global::Microsoft.UI.Xaml.NameScope.SetNameScope(__depObject, __nameScope);
							__nameScope.Owner = __depObject;
						}
						// Registers the panel builder on its element, as the button builder does.
						global::Uno.UI.FrameworkElementHelper.AddObjectReference(__depObject, this);
					}
					return __rootInstance;
				}
			}
		}
	}
}
