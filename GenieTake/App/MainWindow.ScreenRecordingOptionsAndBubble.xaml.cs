/*
 * Configures the controls of the main window's screen-recording options card and its Bubble
 * section. Each method receives a control that already exists, stores it in one of the window's
 * numbered component fields, and binds its properties to ViewModel paths through the window's
 * TryGetInstance_xBind_N and TrySetInstance_xBind_N helpers. It then applies static styles,
 * automation ids and names, and the window's base URI. Each method ends with CreationComplete. The
 * methods share only the window held in __that and, for the three named controls, the name scope
 * in edc.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using GenieTake.App.ViewModels;
using GenieTake.Core.Camera;
using GenieTake.Core.Cropping;
using GenieTake.Core.Capture;
using GenieTake.Core.Effects;
using GenieTake.Core.Obs;
using GenieTake.Core.Settings;


#pragma warning disable 109

namespace GenieTake.App;
partial class MainWindow : global::Microsoft.UI.Xaml.Window
{
	private sealed partial class LayoutBuilder // global::GenieTake.App.MainWindow
	{
		/// <summary>
		/// Binds only IsOn, two-way, to ViewModel.ShowAudioLevelWhileRecording. Unlike the
		/// system-sound switch and the two pickers below, it gets no IsEnabled binding to
		/// CanChangeScreenRecordingOptions here.
		/// </summary>
		internal void SetUpShowAudioLevelSwitch(global::Microsoft.UI.Xaml.Controls.ToggleSwitch __p1)
		{
			// Keeps a reference to the control in the window's numbered field, so the window holds
			// it after this method returns.
			__that._component_154 = __p1;
			// The getter returns (false, null) when the binding context is not a MainWindow or
			// when TryGetInstance_xBind_140 fails, so the binding gets no value instead of a wrong
			// one. The setter writes back only when the context is a MainWindow. The path string
			// "ViewModel.ShowAudioLevelWhileRecording" names what the binding follows.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.ToggleSwitch.IsOnProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_140(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_140(___tctx, __value); } }, "ViewModel.ShowAudioLevelWhileRecording"), ""));
			// The automation id is the stable handle that UI automation uses to find this switch.
			// The automation name is the label that screen readers announce.
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "ShowAudioLevelSwitch");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Show the microphone level while recording");
			// The window's base URI is set so that relative resource paths inside this element
			// resolve against the same markup location as the rest of the window.
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			// Called last, after every binding and property is set, so the control finishes setup
			// with its full configuration in place.
			__p1.CreationComplete();
		}

		/// <summary>
		/// Binds IsOn to ViewModel.RecordSystemSound and IsEnabled to
		/// ViewModel.CanChangeScreenRecordingOptions. The switch can therefore show its value while
		/// being locked against edits.
		/// </summary>
		internal void SetUpRecordSystemSoundSwitch(global::Microsoft.UI.Xaml.Controls.ToggleSwitch __p1)
		{
			__that._component_155 = __p1;
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.ToggleSwitch.IsOnProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_141(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_141(___tctx, __value); } }, "ViewModel.RecordSystemSound"), ""));
			// IsEnabled is one-way and its setter lambda is null, so the control can never push a
			// value back into CanChangeScreenRecordingOptions. It only reads it through
			// TryGetInstance_xBind_142.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_142(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, null, "ViewModel.CanChangeScreenRecordingOptions"), ""));
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "RecordSystemSoundSwitch");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Record the system sound");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Gives the border that wraps the recording options the CardStyle look. It has no
		/// bindings.
		/// </summary>
		internal void SetUpRecordingOptionsCard(global::Microsoft.UI.Xaml.Controls.Border __p1)
		{
			__that._component_156 = __p1;
			// Looks up CardStyle once as a static resource, with isThemeResourceExtension false,
			// through the shared parse context. The style is not re-resolved when the theme
			// changes.
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CardStyle", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// The selected index is two-way, so a choice in the list writes its position into
		/// ViewModel.ScreenQualityIndex, and a change there moves the selection. No Grid column is
		/// set, so the picker stays in column 0.
		/// </summary>
		internal void SetUpScreenQualityPicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
		{
			__that._component_157 = __p1;
			// The index is a position in the picker's item list. If the items are reordered in
			// markup, the meaning of the value stored in ScreenQualityIndex changes with them.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_143(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_143(___tctx, __value); } }, "ViewModel.ScreenQualityIndex"), ""));
			// Has the same one-way lock as the system-sound switch. It reads
			// CanChangeScreenRecordingOptions through its own helper, TryGetInstance_xBind_144.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_144(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, null, "ViewModel.CanChangeScreenRecordingOptions"), ""));
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "ScreenQualityPicker");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Recording quality");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Mirrors the quality picker, but follows ScreenFrameRateIndex and the helpers numbered
		/// 145 and 146.
		/// </summary>
		internal void SetUpScreenFrameRatePicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
		{
			__that._component_158 = __p1;
			// Columns count from zero, so 1 puts this picker in the second column, beside the
			// quality picker, which keeps the default column 0.
			global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(__p1, 1);
			// This is a two-way index binding. Selecting the third entry stores 2 in
			// ViewModel.ScreenFrameRateIndex.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_145(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_145(___tctx, __value); } }, "ViewModel.ScreenFrameRateIndex"), ""));
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_146(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, null, "ViewModel.CanChangeScreenRecordingOptions"), ""));
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "ScreenFrameRatePicker");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Recording frame rate");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Shows a text estimate that the ViewModel computes. The TextBlock only displays
		/// ScreenRecordingSizeEstimate and never writes it.
		/// </summary>
		internal void SetUpScreenRecordingSizeEstimate(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
		{
			__that._component_159 = __p1;
			// The binding is one-way with no setter, so the text refreshes whenever the bound
			// ViewModel value is read anew. The user cannot edit it back.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_147(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, null, "ViewModel.ScreenRecordingSizeEstimate"), ""));
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "ScreenRecordingSizeEstimate");
			// The tooltip is a fixed string and is not bound. It stays the same whatever estimate
			// is shown.
			global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(__p1, "At most, for your main screen, sound included when it is on. Recording stops and saves if the disk gets nearly full.");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Styles a plain caption under the recording options. It uses CaptionTextBlockStyle plus
		/// the SkinMuted brush as its foreground, and it has no bindings.
		/// </summary>
		internal void SetUpRecordingOptionsCaption(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
		{
			__that._component_160 = __p1;
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			// The foreground is applied after the style. A Foreground value set directly on the
			// element wins over one from a style, so this brush takes precedence.
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinMuted", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Styles the Bubble section's heading with SectionHeaderStyle. It has no bindings or
		/// automation settings.
		/// </summary>
		internal void SetUpBubbleHeader(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
		{
			__that._component_161 = __p1;
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "SectionHeaderStyle", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Unlike most controls in this section, this switch is given a name. Code that looks it up
		/// by name, or uses the window's BubbleSwitch field, can reach it.
		/// </summary>
		internal void SetUpBubbleSwitch(global::Microsoft.UI.Xaml.Controls.ToggleSwitch __p1)
		{
			__that._component_162 = __p1;
			// Registering "BubbleSwitch" in the name scope from edc makes name lookups within that
			// scope return this control.
			edc.__nameScope.RegisterName("BubbleSwitch", __p1);
			// Setting the window's BubbleSwitch field here means the field is null until this
			// method has run.
			__that.BubbleSwitch = __p1;
			// The two-way binding to ViewModel.BubbleOpen means toggling the switch writes the new
			// state through TrySetInstance_xBind_148. A change made in the ViewModel flips the
			// switch in turn.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.ToggleSwitch.IsOnProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_148(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_148(___tctx, __value); } }, "ViewModel.BubbleOpen"), ""));
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "BubbleSwitch");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Show the Bubble");
			// The help text is a longer description that assistive tools can read in addition to
			// the short name set just above.
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetHelpText(__p1, "A small always-on-top window with your camera, for screen recordings. Meeting apps never see it.");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Uses the same caption style and SkinMuted foreground as the recording-options caption,
		/// with the foreground set after the style.
		/// </summary>
		internal void SetUpBubbleCaption(global::Microsoft.UI.Xaml.Controls.TextBlock __p1)
		{
			__that._component_163 = __p1;
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.FrameworkElement.StyleProperty, "CaptionTextBlockStyle", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			global::Uno.UI.ResourceResolverSingleton.Instance.ApplyResource(__p1, global::Microsoft.UI.Xaml.Controls.TextBlock.ForegroundProperty, "SkinMuted", isThemeResourceExtension: false, context: GlobalStaticResources.__ParseContext_);
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// This picker is named and exposed through the window's BubbleShapePicker field. Its
		/// selected index follows ViewModel.BubbleShapeIndex in both directions.
		/// </summary>
		internal void SetUpBubbleShapePicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
		{
			__that._component_164 = __p1;
			// Registers the name so that lookups by "BubbleShapePicker" in this scope find this
			// picker.
			edc.__nameScope.RegisterName("BubbleShapePicker", __p1);
			__that.BubbleShapePicker = __p1;
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_149(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_149(___tctx, __value); } }, "ViewModel.BubbleShapeIndex"), ""));
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "BubbleShapePicker");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "Bubble shape");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// Configures a single list entry rather than a whole picker. Its IsEnabled follows
		/// ViewModel.CanBubbleFollowFace, so just this option can be greyed out while the others
		/// stay selectable.
		/// </summary>
		internal void SetUpFollowFaceItem(global::Microsoft.UI.Xaml.Controls.ComboBoxItem __p1)
		{
			__that._component_165 = __p1;
			// This is a one-way read with a null setter. The item never changes
			// CanBubbleFollowFace; it only reflects it.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Control.IsEnabledProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.OneWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_150(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, null, "ViewModel.CanBubbleFollowFace"), ""));
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}

		/// <summary>
		/// This picker is named and exposed through the window's BubbleCropPicker field. Its
		/// selected index is two-way with ViewModel.BubbleCropIndex.
		/// </summary>
		internal void SetUpBubbleCropPicker(global::Microsoft.UI.Xaml.Controls.ComboBox __p1)
		{
			__that._component_166 = __p1;
			edc.__nameScope.RegisterName("BubbleCropPicker", __p1);
			__that.BubbleCropPicker = __p1;
			// The getter and setter both go through the helpers numbered 151. If
			// TryGetInstance_xBind_151 fails, the getter returns (false, null) and the picker
			// receives no value from this binding.
			global::Microsoft.UI.Xaml.Data.BindingOperations.SetBinding(__p1, global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, global::Uno.UI.Helpers.Xaml.ApplyExtensions.BindingApply(new global::Microsoft.UI.Xaml.Data.Binding { Mode = global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay }, __that, (___b, ___t) => global::Uno.UI.Xaml.BindingHelper.SetBindingXBindProvider(___b, ___t, ___ctx => { if (___ctx is not global::GenieTake.App.MainWindow ___tctx) { return (false, null); } if (!global::GenieTake.App.MainWindow.TryGetInstance_xBind_151(___tctx, out var __bindInstance)) { return (false, null); } return (true, __bindInstance); }, (___ctx, __value) => { if (___ctx is global::GenieTake.App.MainWindow ___tctx) { global::GenieTake.App.MainWindow.TrySetInstance_xBind_151(___tctx, __value); } }, "ViewModel.BubbleCropIndex"), ""));
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(__p1, "BubbleCropPicker");
			global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(__p1, "What the Bubble shows");
			global::Uno.UI.FrameworkElementHelper.SetBaseUri(__p1, __baseUri_MainWindow_d3eef24ccce7bf12fb797ee1de5a8f9a);
			__p1.CreationComplete();
		}
	}
}
