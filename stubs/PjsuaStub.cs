using System.Runtime.InteropServices;

/// <summary>
/// The pjsip stand-in's own functions (stubs/pjsua.c), which play the network and the sound hardware.
/// Compiled into the example and the tests alike.
/// </summary>
internal static class PjsuaStub {
    [DllImport("pjsua")]
    internal static extern int pjsua_stub_incoming_call();

    [DllImport("pjsua")]
    internal static extern unsafe sbyte* pjsua_stub_call_state(int callId, out int localHold);

    [DllImport("pjsua")]
    internal static extern int pjsua_stub_plug_sound_device(string name, uint inputCount, uint outputCount);

    internal static unsafe string callState(int callId)
    {
        string state = new string(pjsua_stub_call_state(callId, out int localHold));
        return localHold != 0 ? state + ", on hold" : state;
    }
}
