using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// pjsip's and Windows' types as Module1's externs name them. Only the fields that a caller reads or
// fills are given; the others stay opaque.
internal unsafe struct pj_str_t {
    internal sbyte* ptr;
    internal long slen;
}

internal unsafe struct pjsua_buddy_config {
    internal pj_str_t uri;
    internal int subscribe;
    internal void* user_data;
}

internal enum pjsip_transport_type_e {
}

internal struct pjsip_transaction {
}

internal struct pjsip_tx_data {
}

internal struct pjsip_rx_data {
}

internal struct pjsip_endpoint {
}

internal struct pjsip_module {
}

internal struct pjsip_method {
}

internal struct pjsip_msg {
}

internal struct pjsip_msg_body {
}

internal struct pjsip_hdr {
}

internal struct pjsip_generic_string_hdr {
}

internal struct pj_timer_entry {
}

internal struct pj_time_val {
}

internal struct pj_pool_t {
}

internal struct pj_thread_t {
}

internal struct pjrpid_element {
}

internal struct pjmedia_port {
}

internal struct pjmedia_session {
}

internal struct pjmedia_session_info {
}

internal struct pjmedia_snd_dev_info {
}

internal struct pjmedia_tone_desc {
}

internal struct pjsua_msg_data {
}

internal struct pjsua_config {
}

internal struct pjsua_logging_config {
}

internal struct pjsua_media_config {
}

internal struct pjsua_call_info {
}

internal struct pjsua_acc_config {
}

internal struct pjsua_acc_info {
}

internal struct pjsua_buddy_info {
}

internal struct pjsua_codec_info {
}

internal struct pjsua_transport_config {
}

internal struct pjsua_transport_info {
}

internal struct _s__ThrowInfo {
}

internal struct __std_exception_data {
}

internal struct _EXCEPTION_POINTERS {
}

/// <summary>
/// A native GUID: a 4-byte field, two 2-byte fields and 8 single bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID {
}

/// <summary>
/// Holds a GCHandle as a 32-bit integer in its 4 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct bi {
}

internal enum __scrt_native_startup_state {
    uninitialized,
    initializing,
    initialized
}

namespace std {
    /// <summary>
    /// The module's std::string: a 16-byte buffer that holds the characters, or a heap pointer once
    /// the capacity passes 15, then the size and the capacity as ints at int offsets 4 and 5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct av {
    }
}

namespace b {
    internal enum Progress {
        NotStarted,
        Started,
        Finished
    }

    internal struct LanguageSupport {
        internal bi message;
    }

    internal class ThisModule {
    }

    internal class ModuleLoadException : Exception {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    /// <summary>
    /// Runs the handlers given to AddHandler once each, newest first, when the app domain unloads or
    /// the process exits.
    /// </summary>
    internal class ModuleUninitializer {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += runHandlers;
            AppDomain.CurrentDomain.ProcessExit += runHandlers;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
                handlers.Push(handler);
        }

        private void runHandlers(object sender, EventArgs e)
        {
            while (true)
            {
                EventHandler handler;
                lock (handlers)
                {
                    if (handlers.Count == 0)
                        return;
                    handler = handlers.Pop();
                }
                handler(sender, e);
            }
        }
    }
}
