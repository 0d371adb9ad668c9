/*
 * Runs the module's SIP jobs against the pjsua stub library in order and prints one result a line.
 * The stack is created, initialized and started. Two incoming calls are then answered, searched,
 * held and retrieved. A buddy is added and removed twice, and the sound devices are counted before
 * and after plugging.
 */
using System;
using static PjsuaStub;

/// <summary>
/// Plays the host's part: starts the SIP stack through the module and runs its jobs, one result a
/// line. The network and the sound hardware come from the pjsip stand-in's own functions.
/// </summary>
internal static class Program {
    internal static unsafe void Main()
    {
        // The first use of Module1 runs its static constructor, so the module's start-up is done
        // before pjsua_create runs.
        Console.WriteLine($"pjsua_create: {Module1.pjsua_create()}");
        Console.WriteLine($"pjsua_init: {Module1.pjsua_init(null, null, null)}");
        Console.WriteLine($"dll_main: {Module1.dll_main()}");
        int first = pjsua_stub_incoming_call();
        int second = pjsua_stub_incoming_call();
        Console.WriteLine($"incoming calls: {first} and {second}");
        Module1.dll_answerCall(first, 200);
        Console.WriteLine($"call {first} answered with 200: {callState(first)}");
        // Both calls are still active, as unanswered calls count as active. fi therefore steps
        // from one call to the other and then wraps round to the first.
        for (int search = 1; search <= 3; ++search)
            Console.WriteLine($"findNextActiveCall {search}: {Module1.findNextActiveCall()}, fi = {Module1.fi}");
        Module1.dll_holdCall(first);
        Console.WriteLine($"call {first} held: {callState(first)}");
        Module1.dll_retrieveCall(first);
        Console.WriteLine($"call {first} retrieved: {callState(first)}");
        byte[] uri = System.Text.Encoding.ASCII.GetBytes("sip:alice@example.org");
        fixed (byte* text = uri)
        {
            // The config holds a raw pointer into uri, so it is built and used only inside the
            // fixed block. slen is the byte count, with no terminator.
            pjsua_buddy_config config = new pjsua_buddy_config { uri = new pj_str_t { ptr = (sbyte*) text, slen = uri.Length } };
            int buddyId;
            Console.WriteLine($"pjsua_buddy_add: {Module1.pjsua_buddy_add(&config, &buddyId)}, buddy {buddyId}");
            Console.WriteLine($"dll_removeBuddy({buddyId}): {Module1.dll_removeBuddy(buddyId)}");
            // The id was already removed, so this prints the stack's error status rather than 0.
            Console.WriteLine($"dll_removeBuddy({buddyId}) again: {Module1.dll_removeBuddy(buddyId)}");
        }
        Console.WriteLine($"devices: playback {Module1.dll_getPlaybackDeviceCount()}, capture {Module1.dll_getCaptureDeviceCount()}");
        pjsua_stub_plug_sound_device("microphone", 1, 0);
        pjsua_stub_plug_sound_device("speaker", 0, 2);
        pjsua_stub_plug_sound_device("headset", 1, 2);
        Console.WriteLine($"after plugging a microphone, a speaker and a headset: playback {Module1.dll_getPlaybackDeviceCount()}, capture {Module1.dll_getCaptureDeviceCount()}");
    }
}
