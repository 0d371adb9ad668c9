/*
 * Drives the module's SIP jobs against the pjsua stub library. The tests cover starting the stack,
 * answering and rejecting calls, hold and retrieve, buddy removal, sound-device counts and the
 * round-robin search for an active call.
 */
using static PjsuaStub;
using Xunit;

/// <summary>
/// The SIP jobs against the pjsip stand-in, whose state is the process's: these tests run one at a
/// time, each on a stack started afresh.
/// </summary>
public class SipTests {
    private static unsafe void startStack()
    {
        // Destroying first clears whatever an earlier test left, which is why call ids start again
        // at 0 afterwards.
        Module1.pjsua_destroy();
        Module1.pjsua_create();
        Module1.pjsua_init(null, null, null);
        Assert.Equal(0, Module1.dll_main());
    }

    [Fact]
    public unsafe void DllMainStartsTheStackAndTearsItDownOnFailure()
    {
        Module1.pjsua_destroy();
        Module1.pjsua_create();
        // Without pjsua_init, dll_main fails with status 70013.
        Assert.Equal(70013, Module1.dll_main());
        // Torn down: the stack must be created again before it can be initialized.
        Assert.Equal(70013, Module1.pjsua_init(null, null, null));
        startStack();
        Assert.Equal(0, pjsua_stub_incoming_call());
    }

    [Fact]
    public void AnswerConfirmsACallAndAFinalErrorEndsIt()
    {
        startStack();
        int answered = pjsua_stub_incoming_call();
        int rejected = pjsua_stub_incoming_call();
        // dll_answerCall returns 1 for both a 200 and a 486; only the stack's call state tells
        // them apart.
        Assert.Equal(1, Module1.dll_answerCall(answered, 200));
        Assert.Equal("CONFIRMED", callState(answered));
        Assert.Equal(1, Module1.dll_answerCall(rejected, 486));
        Assert.Equal(0, Module1.pjsua_call_is_active(rejected));
    }

    [Fact]
    public void HoldAndRetrieveACall()
    {
        startStack();
        int call = pjsua_stub_incoming_call();
        Module1.dll_answerCall(call, 200);
        Assert.Equal(1, Module1.dll_holdCall(call));
        Assert.Equal("CONFIRMED, on hold", callState(call));
        Assert.Equal(1, Module1.dll_retrieveCall(call));
        Assert.Equal("CONFIRMED", callState(call));
    }

    [Fact]
    public unsafe void RemoveBuddyReturnsTheStackStatus()
    {
        startStack();
        byte[] uri = System.Text.Encoding.ASCII.GetBytes("sip:bob@example.org");
        int buddyId;
        fixed (byte* text = uri)
        {
            pjsua_buddy_config config = new pjsua_buddy_config { uri = new pj_str_t { ptr = (sbyte*) text, slen = uri.Length } };
            Assert.Equal(0, Module1.pjsua_buddy_add(&config, &buddyId));
        }
        Assert.Equal(0, Module1.dll_removeBuddy(buddyId));
        // The buddy is gone, so the second removal gets 70004 back from the stack unchanged.
        Assert.Equal(70004, Module1.dll_removeBuddy(buddyId));
    }

    [Fact]
    public void DeviceCountsAreMinusOneWithoutDevicesThenCountEachKind()
    {
        // This test never starts the stack. It relies on no device having been plugged yet in this
        // process.
        Assert.Equal(-1, Module1.dll_getPlaybackDeviceCount());
        Assert.Equal(-1, Module1.dll_getCaptureDeviceCount());
        pjsua_stub_plug_sound_device("microphone", 1, 0);
        Assert.Equal(0, Module1.dll_getPlaybackDeviceCount());
        Assert.Equal(1, Module1.dll_getCaptureDeviceCount());
        pjsua_stub_plug_sound_device("speaker", 0, 2);
        // The speaker's two outputs still count as one playback device.
        Assert.Equal(1, Module1.dll_getPlaybackDeviceCount());
        Assert.Equal(1, Module1.dll_getCaptureDeviceCount());
    }

    [Fact]
    public void FindNextActiveCallGoesRoundAndResetsWhenNoneIsActive()
    {
        startStack();
        int[] calls = { pjsua_stub_incoming_call(), pjsua_stub_incoming_call(), pjsua_stub_incoming_call() };
        // Rejecting the middle call leaves calls 0 and 2 active, since unanswered calls count as
        // active.
        Module1.dll_answerCall(calls[1], 486);
        int[] found = new int[3];
        for (int search = 0; search < 3; ++search)
        {
            Assert.Equal(1, Module1.findNextActiveCall());
            found[search] = Module1.fi;
        }
        // The first search starts at call 0; the third wraps round past the end of the table.
        Assert.Equal(new[] { 0, 2, 0 }, found);
        Module1.dll_answerCall(calls[0], 486);
        Module1.dll_answerCall(calls[2], 486);
        // With no call active, the search returns 0 and puts fi back to -1, so the next search
        // starts at call 0 again.
        Assert.Equal(0, Module1.findNextActiveCall());
        Assert.Equal(-1, Module1.fi);
    }
}
