using GenieTake.App.ViewModels;
using GenieTake.Core;

namespace GenieTake.Tests.ViewModels;

/// <summary>Hotkeys (rebind, reset) and saved texts (paste the next one), in the main view model.</summary>
public sealed class HotkeyAndTextTests : IDisposable
{
    private static readonly Hotkey CtrlShiftP = new(Hotkey.Ctrl | Hotkey.Shift, 'P');
    private readonly TempFolder _data = new();

    public HotkeyAndTextTests() => Vm.SavedOnce(_data.Path);

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task A_rebound_hotkey_is_kept_and_reset_brings_the_default_back()
    {
        var vm = await Vm.StartAsync(_data.Path);
        var heard = new List<HotkeySettings>();
        vm.HotkeysChanged += heard.Add;

        Assert.True(vm.SetHotkey(HotkeyAction.Draw, CtrlShiftP).Ok);

        Assert.Equal(CtrlShiftP, Assert.Single(heard).Get(HotkeyAction.Draw));
        Assert.Equal(CtrlShiftP, (await Vm.StartAsync(_data.Path)).CurrentHotkeys.Get(HotkeyAction.Draw));

        vm.ResetHotkey(HotkeyAction.Draw);
        Assert.Equal(HotkeySettings.Default(HotkeyAction.Draw), (await Vm.StartAsync(_data.Path)).CurrentHotkeys.Get(HotkeyAction.Draw));
    }

    [Fact]
    public async Task The_ink_and_grab_hotkeys_go_to_the_hotkey_service_with_the_others()
    {
        var vm = await Vm.StartAsync(_data.Path);

        new GenieTake.Mac.MacHotkeys(testMode: true, _ => { }, a => a()).Start(vm, _ => { });

        HotkeyAction[] five = [HotkeyAction.Whiteboard, HotkeyAction.ClickWave, HotkeyAction.WriteText, HotkeyAction.CaptureText, HotkeyAction.Snapshot];
        Assert.All(five, action => Assert.Equal(HotkeySettings.OffInTestMode, vm.Hotkeys.Single(r => r.Action == action).Status));
    }

    [Fact]
    public async Task Reset_all_puts_every_hotkey_back()
    {
        var vm = await Vm.StartAsync(_data.Path);
        vm.SetHotkey(HotkeyAction.Draw, CtrlShiftP);
        vm.ClearHotkey(HotkeyAction.Snapshot);

        vm.ResetAllHotkeys();

        var next = await Vm.StartAsync(_data.Path);
        Assert.All(Enum.GetValues<HotkeyAction>(), a => Assert.Equal(HotkeySettings.Default(a), next.CurrentHotkeys.Get(a)));
    }

    [Fact]
    public async Task A_combination_another_action_has_is_refused_and_said_on_the_row()
    {
        var vm = await Vm.StartAsync(_data.Path);
        new GenieTake.Mac.MacHotkeys(testMode: true, _ => { }, a => a()).Start(vm, _ => { });
        var taken = HotkeySettings.Default(HotkeyAction.Snapshot);

        vm.BeginHotkeyCapture(HotkeyAction.Draw);
        vm.HotkeyCaptureKeyDown(taken.Key, taken.Modifiers);

        // The capture stays open, so the registration report does not overwrite the reason.
        Assert.True(vm.IsCapturingHotkey);
        Assert.Equal(taken.Text() + " is used by " + MainViewModel.HotkeyTitle(HotkeyAction.Snapshot) + ".",
            vm.Hotkeys.Single(r => r.Action == HotkeyAction.Draw).Status);
        Assert.Equal(HotkeySettings.Default(HotkeyAction.Draw), (await Vm.StartAsync(_data.Path)).CurrentHotkeys.Get(HotkeyAction.Draw));
    }

    [Fact]
    public async Task Fixed_and_unusable_combinations_are_refused()
    {
        var vm = await Vm.StartAsync(_data.Path);

        Assert.Equal(MainViewModel.HotkeyTitle(HotkeyAction.Switch) + " cannot be changed.", vm.SetHotkey(HotkeyAction.Switch, CtrlShiftP).Error);
        Assert.Equal("Use a letter, a digit or F1–F24.", vm.SetHotkey(HotkeyAction.Draw, new Hotkey(Hotkey.Ctrl | Hotkey.Alt, 0xBA)).Error);
        Assert.False(vm.SetHotkey(HotkeyAction.Draw, new Hotkey(Hotkey.Ctrl, 'P')).Ok);
        Assert.False(vm.SetHotkey(HotkeyAction.FadingDraw, CtrlShiftP).Ok);
    }

    [Fact]
    public async Task A_hand_edited_file_cannot_give_two_actions_one_combination()
    {
        var recordScreen = HotkeySettings.Default(HotkeyAction.RecordScreen);
        new AppPreferences(null, true, Hotkeys: new HotkeySettings()
            .With(HotkeyAction.Draw, recordScreen)
            .With(HotkeyAction.Whiteboard, new Hotkey(Hotkey.Ctrl, 'Q'))).Save(_data.Path);

        var hotkeys = (await Vm.StartAsync(_data.Path)).CurrentHotkeys;

        Assert.Equal(recordScreen, hotkeys.Get(HotkeyAction.Draw));
        Assert.Equal(Hotkey.None, hotkeys.Get(HotkeyAction.RecordScreen));
        Assert.Equal(HotkeySettings.Default(HotkeyAction.Whiteboard), hotkeys.Get(HotkeyAction.Whiteboard));
        Assert.Equal(HotkeySettings.Default(HotkeyAction.Switch), new HotkeySettings().With(HotkeyAction.Switch, CtrlShiftP).Get(HotkeyAction.Switch));
    }

    [Fact]
    public async Task Next_text_pastes_the_saved_texts_in_order_with_windows_line_ends()
    {
        var vm = await Vm.StartAsync(_data.Path);
        vm.SavedTexts[0].Text = "Dear all,\nthanks";
        vm.SavedTexts[2].Text = "Bye";

        Assert.Equal("Dear all,\r\nthanks", vm.TakeNextText(out var first));
        Assert.Equal("Bye", vm.TakeNextText(out var second));
        Assert.Null(vm.TakeNextText());

        Assert.Equal((1, 3), (first, second));
        Assert.Equal("All pasted. Restart to begin again at Text 1.", vm.NextTextStatus);
        Assert.Equal("Bye", (await Vm.StartAsync(_data.Path)).SavedTexts[2].Text);
    }

    [Fact]
    public async Task A_text_that_could_not_be_pasted_comes_next_again_and_restart_begins_at_text_1()
    {
        var vm = await Vm.StartAsync(_data.Path);
        Assert.Equal("No texts yet: type one below.", vm.NextTextStatus);
        vm.SavedTexts[0].Text = "One";
        vm.SavedTexts[1].Text = "Two";
        vm.TakeNextText(out var number);

        vm.NextTextNotPasted(number);
        Assert.Equal("One", vm.TakeNextText());
        vm.NextTextNotPasted(2);
        Assert.Equal("Next: Text 2", vm.NextTextStatus);

        vm.RestartTexts();
        Assert.Equal("Next: Text 1", vm.NextTextStatus);
        Assert.Null(vm.TakeText(11));
    }

    [Theory]
    [InlineData(false, 7u, 7u, true)]
    [InlineData(true, 7u, 7u, false)]
    [InlineData(false, 7u, 8u, false)]
    public void The_clipboard_is_given_back_only_when_nothing_else_was_there_or_came_since(bool hadOther, uint after, uint now, bool restore) =>
        Assert.Equal(restore, TextPasting.ShouldRestoreClipboard(hadOther, after, now));

    [Fact]
    public void Saved_texts_are_ten_and_none_is_longer_than_the_limit()
    {
        var tooLong = new string('a', SavedTextSettings.MaxLength - 1) + "\uD83D\uDE00";

        var texts = new SavedTextSettings(["x", null!, tooLong, .. Enumerable.Repeat("y", 10)]).Valid().Texts!;

        Assert.Equal(SavedTextSettings.Count, texts.Count);
        Assert.Equal("", texts[1]);
        Assert.Equal(SavedTextSettings.MaxLength - 1, texts[2].Length);
    }
}
