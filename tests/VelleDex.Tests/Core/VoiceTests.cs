/*
 * Checks how voice shortcuts are stored and shown, and the command pipe name and JSON request text
 * sent to the voice engine.
 */
using VelleDex.Core;

namespace VelleDex.Tests.Core;

public class VoiceTests
{
    [Fact]
    public void VoiceBindingText_composes_in_a_fixed_order_and_displays_readable_names()
    {
        var stored = VoiceBindingText.Compose(ctrl: true, alt: false, shift: true, win: true, key: "a");
        // Modifiers are stored as ctrl, shift, super, followed by the lowercased key.
        Assert.Equal("ctrl+shift+super+a", stored);
        Assert.Equal("Ctrl+Shift+Win+A", VoiceBindingText.Display(stored));
        // A blank segment between plus signs is skipped, and each known key name is shown in
        // readable form.
        Assert.Equal("Left Shift+F5+Page Up", VoiceBindingText.Display("shift_left+ +f5+PAGEUP"));
        Assert.Equal("Not set", VoiceBindingText.Display(" "));
    }

    [Fact]
    public void VoiceProtocol_names_the_command_pipe_and_writes_requests_for_the_engine()
    {
        Assert.Equal(@"\\.\pipe\voice-cmd", VoiceProtocol.CommandPipe(@"\\.\pipe\voice"));
        // Null parameters become an empty object, and property names are camel-cased.
        Assert.Equal("""{"id":3,"m":"ping","p":{}}""", VoiceProtocol.Request(3, "ping", null));
        Assert.Equal("""{"id":4,"m":"history","p":{"action":"save","id":7}}""",
            VoiceProtocol.Request(4, "history", new { Action = "save", Id = 7 }));
    }
}
