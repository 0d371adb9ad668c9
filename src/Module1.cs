/*
 * Declares the native entry points this class calls: pjsua, pjsip and pjmedia SIP and media
 * functions, C runtime helpers, and a few Kernel32 routines. It pairs them with two groups of
 * code. The first group wraps pjsua for outside callers: it starts the stack, answers, holds and
 * resumes calls, removes buddies, counts sound devices, and cycles through active calls using the
 * shared cursor fi. The second group handles loading and unloading the module in the CLR. A
 * GCHandle-backed message slot names the step that failed, gj is raised during initialization and
 * lowered on domain unload or failure, and a reference-counted lock guards setup of the encoded
 * at-exit lists. Small allocation helpers align large blocks to 32 bytes and store the raw pointer
 * just before the block, so the matching free can recover it.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1 {
    /// <summary>
    /// Every static below carries FixedAddressValueType, so the runtime keeps each value-type field
    /// at one fixed address. The reset methods further down put the Progress fields back to
    /// NotStarted and the flags back to 0 or false.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress nativeProgress;
    [FixedAddressValueType]
    internal static int uninitializeStarted;
    [FixedAddressValueType]
    internal static b.Progress perProcessProgress;
    [FixedAddressValueType]
    internal static int moduleLoaded;
    [FixedAddressValueType]
    internal static b.Progress vtablesProgress;
    [FixedAddressValueType]
    internal static bool initFlag;
    [FixedAddressValueType]
    internal static b.Progress appDomainProgress;
    /// <summary>
    /// _initatexit_app_domain sets the begin and end pointers of the domain list to the same
    /// EncodePointer result, so equal ends mean the list holds no entries yet.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* __onexitend_app_domain;
    /// <summary>
    /// Holds the pointer form of a GCHandle. getLockObject turns a non-null value back into a boxed
    /// handle, and createLock clears it before calling ka.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;
    /// <summary>
    /// Counts addLockReference calls not yet matched by removeLockReference. It is reset to 0 each
    /// time addLockReference creates a new lock object, just before its own increment.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;
    /// <summary>
    /// Set to 32 next to a 128-byte list block, which gives 4 bytes per slot.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal static unsafe void* __onexitbegin_app_domain;

    /// <summary>
    /// Reverses EncodePointer, which mixes a pointer with a per-process secret; a pointer stored in
    /// encoded form must go through DecodePointer before anyone dereferences it.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    [System.Security.SecurityCritical]
    public extern unsafe static void* DecodePointer(void* _Ptr);

    /// <summary>
    /// Both at-exit initializers pass their freshly allocated block through this, so the list
    /// pointers they store are in encoded form, never raw.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [System.Security.SecurityCritical, System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public extern unsafe static void* EncodePointer(void* _Ptr);

    /// <summary>
    /// Declarations marked MethodImplOptions.Unmanaged without a DllImport resolve to native
    /// implementations, not to a named library. PreserveSig keeps each native return value as a
    /// plain status; for pjsip, pjmedia and pjsua a status of 0 means success.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsip_tsx_send_msg(pjsip_transaction* tsx, pjsip_tx_data* tdata);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pj_strcat2(pj_str_t* dst, sbyte* src);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsip_endpt_schedule_timer(pjsip_endpoint* endpt, pj_timer_entry* entry, pj_time_val* delay);

    /// <summary>
    /// allocateBytes and deallocateBytes call this when a size or pointer fails one of their
    /// checks.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void _invalid_parameter_noinfo_noreturn();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pj_str_t* pj_strcpy(pj_str_t* dst, pj_str_t* src);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_acc_set_online_status2(int accId, int isOnline, pjrpid_element* presenceInfo);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjmedia_tonegen_create2(pj_pool_t* pool, pj_str_t* name, uint clockRate, uint channelCount, uint samplesPerFrame, uint bitsPerSample, uint options, pjmedia_port** port);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_xfer_replaces(int callId, int destCallId, uint options, pjsua_msg_data* msgData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_enum_calls(int* ids, uint* count);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static uint pj_log_get_decor();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pjsip_module* pjsip_ua_instance();

    /// <summary>
    /// pjsua_create, pjsua_init, pjsua_start and pjsua_destroy form the library's lifecycle in that
    /// order; dll_main below performs only the start step.
    /// </summary>
    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_create();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_msg_data_init(pjsua_msg_data* msgData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_player_get_conf_port(int playerId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pj_log_get_level();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_get_info(int callId, pjsua_call_info* info);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_acc_config_default(pjsua_acc_config* config);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe sbyte* strstr(sbyte* str, sbyte* subStr);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_acc_del(int accId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pjsip_endpoint* pjsua_get_pjsip_endpt();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void* pj_pool_alloc(pj_pool_t* pool, uint size);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_recorder_get_conf_port(int recorderId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_buddy_subscribe_pres(int buddyId, int subscribe);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_enum_accs(int* ids, uint* count);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static int __CxxQueryExceptionSize();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_call_has_media(int callId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_conf_remove_port(int slot);

    [DllImport("msvcrt", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pj_str_t pj_str(sbyte* str);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pj_str_t* pj_strdup2_with_null(pj_pool_t* pool, pj_str_t* dst, sbyte* src);

    /// <summary>
    /// Backs copy, which asks it for the string length plus one byte for the terminator.
    /// </summary>
    [DllImport("msvcrt")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void* allocate(uint size);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_start();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pj_pool_release(pj_pool_t* pool);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_send_im(int callId, pj_str_t* mimeType, pj_str_t* content, pjsua_msg_data* msgData, void* userData);

    /// <summary>
    /// Returns a pointer to a per-device info block. The two device-count methods each read one int
    /// from it, at byte offset 64 or 68.
    /// </summary>
    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pjmedia_snd_dev_info* pjmedia_snd_get_dev_info(uint index);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_acc_add_local(int transportId, int isDefault, int* accId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pj_strcat(pj_str_t* dst, pj_str_t* src);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_transport_create(pjsip_transport_type_e type, pjsua_transport_config* config, int* transportId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_acc_get_default();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_transport_get_info(int transportId, pjsua_transport_info* info);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static void pj_log_set_decor(uint decor);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_set_null_snd_dev();

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe int __CxxDetectRethrow(void* exceptionPointers);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void __CxxUnregisterExceptionObject(void* exceptionObject, int rethrow);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pjsip_endpoint* pjsip_ua_get_endpt(pjsip_module* ua);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe int __CxxExceptionFilter(void* exceptionPointers, void* type, int adjectives, void* buildObject);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_buddy_get_info(int buddyId, pjsua_buddy_info* info);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjmedia_session_get_info(pjmedia_session* session, pjmedia_session_info* info);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsip_endpt_register_module(pjsip_endpoint* endpt, pjsip_module* module);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe sbyte* strncpy(sbyte* dst, sbyte* src, uint count);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_logging_config_default(pjsua_logging_config* config);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_player_create(pj_str_t* fileName, uint options, int* playerId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void delete(void* ptr, uint size);

    [DllImport("msvcrt")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void delete(void* ptr);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_im_send(int accId, pj_str_t* to, pj_str_t* mimeType, pj_str_t* content, pjsua_msg_data* msgData, void* userData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_hangup(int callId, uint code, pj_str_t* reason, pjsua_msg_data* msgData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pj_thread_register(sbyte* name, int* desc, pj_thread_t** thread);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe int puts(sbyte* str);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjmedia_snd_get_dev_count();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe sbyte* pj_get_version();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_acc_add(pjsua_acc_config* config, int isDefault, int* accId);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void __std_exception_copy(__std_exception_data* from, __std_exception_data* to);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_config_default(pjsua_config* config);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_call_get_conf_port(int callId);

    /// <summary>
    /// Nonzero when the given call slot is in use. findNextActiveCall probes ids from 0 up to
    /// pjsua_call_get_max_count with it.
    /// </summary>
    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_call_is_active(int callId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static ushort pj_ntohs(ushort value);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_destroy();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_conf_connect(int source, int sink);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjmedia_port_destroy(pjmedia_port* port);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsip_endpt_cancel_timer(pjsip_endpoint* endpt, pj_timer_entry* entry);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_make_call(int accId, pj_str_t* destUri, uint options, void* userData, pjsua_msg_data* msgData, int* callId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_codec_set_priority(pj_str_t* codecId, byte priority);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void nativeStringCallA(sbyte* text);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void nativeStringCallB(sbyte* text);

    /// <summary>
    /// allocateBytes calls this when adding alignment padding to the requested size wraps past
    /// uint.MaxValue.
    /// </summary>
    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void reportAllocationOverflow();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsip_endpt_create_response(pjsip_endpoint* endpt, pjsip_rx_data* rdata, int statusCode, pj_str_t* statusText, pjsip_tx_data** tdata);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_buddy_config_default(pjsua_buddy_config* config);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_init(pjsua_config* config, pjsua_logging_config* logConfig, pjsua_media_config* mediaConfig);

    /// <summary>
    /// dll_retrieveCall passes 1 as the unhold flag, so the re-INVITE takes a held call off hold.
    /// </summary>
    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_reinvite(int callId, uint unhold, pjsua_msg_data* msgData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pj_list_insert_before(void* position, void* node);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_handle_events(uint msecTimeout);

    [DllImport("msvcrt")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void* @new(uint size);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_answer(int callId, uint code, pj_str_t* reason, pjsua_msg_data* msgData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_media_transports_create(pjsua_transport_config* config);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_acc_set_online_status(int accId, int isOnline);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe pj_pool_t* pjsua_pool_create(sbyte* name, uint initialSize, uint increment);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_recorder_create(pj_str_t* fileName, uint encType, void* encParam, int maxSize, uint options, int* recorderId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjmedia_tonegen_play(pjmedia_port* port, uint count, pjmedia_tone_desc* tones, uint options);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_acc_get_info(int accId, pjsua_acc_info* info);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_media_config_default(pjsua_media_config* config);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_enum_codecs(pjsua_codec_info* codecs, uint* count);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_send_request(int callId, pj_str_t* method, pjsua_msg_data* msgData);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_buddy_del(int buddyId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pj_strcmp2(pj_str_t* str1, sbyte* str2);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void* memmove(void* dst, void* src, uint count);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsip_endpt_respond_stateless(pjsip_endpoint* endpt, pjsip_rx_data* rdata, int statusCode, pj_str_t* statusText, pjsip_hdr* headers, pjsip_msg_body* body);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsip_method_cmp(pjsip_method* method1, pjsip_method* method2);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_dump(int callId, int withMedia, sbyte* buffer, uint maxLength, sbyte* indent);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_verify_sip_url(sbyte* url);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_perror(sbyte* sender, sbyte* title, int status);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_xfer(int callId, pj_str_t* dest, pjsua_msg_data* msgData);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static uint pjsua_call_get_max_count();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_dial_dtmf(int callId, pj_str_t* digits);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsip_generic_string_hdr_init2(pjsip_generic_string_hdr* header, pj_str_t* name, pj_str_t* value);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void pjsua_transport_config_default(pjsua_transport_config* config);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void releaseSized(void* ptr, uint size);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static int pjsua_set_snd_dev(int captureDev, int playbackDev);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void* pjsip_msg_find_hdr_by_name(pjsip_msg* msg, pj_str_t* name, void* start);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe void __std_exception_destroy(__std_exception_data* data);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void exit(int code);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_buddy_add(pjsua_buddy_config* config, int* buddyId);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_conf_add_port(pj_pool_t* pool, pjmedia_port* port, int* slot);

    [DllImport("pjsua")]
    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe int pjsua_call_set_hold(int callId, pjsua_msg_data* msgData);

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static unsafe void* _getFiberPtrId();

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void _cexit();

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void Sleep(uint milliseconds);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void abort();

    [MethodImplAttribute(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    internal extern static void __security_init_cookie();

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal extern static void terminate();

    /// <summary>
    /// Advances the shared cursor fi round-robin to the next active call. It returns 1 with fi set
    /// to that call id, or 0 with fi set to -1 when no call qualifies.
    /// </summary>
    internal static int findNextActiveCall() {
        int maxCount = (int) pjsua_call_get_max_count();
        // Scans ids after the cursor first. With fi at -1 this loop covers every slot from 0 to
        // maxCount - 1, and the wrap-around loop below then does nothing.
        for (int callId = fi + 1; callId < maxCount; ++callId)
        {
            if (pjsua_call_is_active(callId) != 0)
            {
                fi = callId;
                return 1;
            }
        }
        // Wraps to the low ids but stops before fi, so the current call is chosen only by the
        // first loop. Example: maxCount 4, fi 2, active calls {0, 2}: the first loop tests 3, then
        // this loop finds 0, so fi becomes 0 and the method returns 1.
        for (int callId = 0; callId < fi; ++callId)
        {
            if (pjsua_call_is_active(callId) != 0)
            {
                fi = callId;
                return 1;
            }
        }
        // Reached when no other slot is active. Even if the call at the old cursor is still
        // active, the cursor is cleared and 0 is returned.
        fi = -1;
        return 0;
    }

    /// <summary>
    /// Starts pjsua and returns 0 on success. On a nonzero status it tears the application down
    /// through app_destroy and passes that status back to the caller.
    /// </summary>
    internal static int dll_main()
    {
        int status = pjsua_start();
        if (status == 0)
            return 0;
        app_destroy();
        return status;
    }

    /// <summary>
    /// Sends the given status code as the answer with no reason text or extra headers. Returns 1
    /// whatever status pjsua_call_answer reports.
    /// </summary>
    internal unsafe static int dll_answerCall(int callId, int code)
    {
        pjsua_call_answer(callId, (uint) code, null, null);
        return 1;
    }

    /// <summary>
    /// Puts the call on hold with no extra message data; like the other call wrappers it returns 1
    /// without checking the status.
    /// </summary>
    internal unsafe static int dll_holdCall(int callId)
    {
        pjsua_call_set_hold(callId, null);
        return 1;
    }

    /// <summary>
    /// Resumes a held call by sending a re-INVITE with the unhold flag set to 1; returns 1
    /// regardless of the outcome.
    /// </summary>
    internal unsafe static int dll_retrieveCall(int callId)
    {
        pjsua_call_reinvite(callId, 1U, null);
        return 1;
    }

    internal static int dll_removeBuddy(int buddyId) => pjsua_buddy_del(buddyId);

    /// <summary>
    /// Duplicates a NUL-terminated byte string into a new block from allocate. The caller owns the
    /// copy and must release it.
    /// </summary>
    internal unsafe static sbyte* copy(sbyte* orig)
    {
        sbyte* end = orig;
        while (*end != 0)
            ++end;
        // Allocates the length plus one byte for the terminator. Example: "abc" leaves end three
        // bytes past orig, so 4 bytes are requested.
        sbyte* result = (sbyte*) allocate((uint) (end - orig + 1));
        sbyte* source = orig;
        sbyte* target = result;
        sbyte current;
        // The do-while stores each byte before testing it, so the terminating zero is copied too
        // and the loop stops right after it.
        do
        {
            current = *source;
            *target = current;
            ++source;
            ++target;
        }
        while (current != 0);
        return result;
    }

    /// <summary>
    /// Counts sound devices whose info block has a nonzero int at byte offset 68. It returns -1
    /// when pjmedia reports no devices at all, so -1 and 0 mean different things.
    /// </summary>
    internal unsafe static int dll_getPlaybackDeviceCount()
    {
        int count = 0;
        int deviceCount = pjmedia_snd_get_dev_count();
        if (deviceCount == 0)
            return -1;
        int index = 0;
        // A negative device count skips the loop and returns 0 rather than -1.
        if (0 < deviceCount)
        {
            do
            {
                if (*(int*) ((byte*) pjmedia_snd_get_dev_info((uint) index) + 68) != 0)
                    ++count;
                ++index;
            }
            while (index < deviceCount);
        }
        return count;
    }

    /// <summary>
    /// Same walk as dll_getPlaybackDeviceCount, but it tests the int at byte offset 64 of each
    /// device info block. It also returns -1 when the device count is zero.
    /// </summary>
    internal unsafe static int dll_getCaptureDeviceCount()
    {
        int count = 0;
        int deviceCount = pjmedia_snd_get_dev_count();
        if (deviceCount == 0)
            return -1;
        int index = 0;
        if (0 < deviceCount)
        {
            do
            {
                if (*(int*) ((byte*) pjmedia_snd_get_dev_info((uint) index) + 64) != 0)
                    ++count;
                ++index;
            }
            while (index < deviceCount);
        }
        return count;
    }

    /// <summary>
    /// Passes true and 0 to ib for str.
    /// </summary>
    internal unsafe static void tidyString(std.av* str) => ib(str, true, 0U);

    /// <summary>
    /// Zeroes the ints at index 4 and 5 of str (bytes 16 to 23), calls ib with false and 0, then
    /// hands the text and its length to ic. It returns str so calls can be chained.
    /// </summary>
    internal unsafe static std.av* assignCString(std.av* str, sbyte* text)
    {
        *((int*) str + 4) = 0;
        *((int*) str + 5) = 0;
        ib(str, false, 0U);
        sbyte* end = text;
        uint length;
        // An empty string gives length 0 without entering the loop. Otherwise the loop walks to
        // the terminator, and the length excludes it: "hi" gives 2.
        if (*text == 0)
        {
            length = 0U;
        }
        else
        {
            do
            {
                ++end;
            }
            while (*end != 0);
            length = (uint) (end - text);
        }
        ic(str, text, length);
        return str;
    }

    /// <summary>
    /// Frees a block from allocateBytes. For 4096 bytes or more, the block must be the aligned one,
    /// so the raw pointer stored just before it is recovered and checked before delete runs.
    /// </summary>
    internal unsafe static void deallocateBytes(sbyte* _Ptr, uint _Count)
    {
        if (_Count > uint.MaxValue)
            _invalid_parameter_noinfo_noreturn();
        // The 4096 threshold must match the one allocateBytes used, or the wrong pointer would
        // reach delete.
        if (4096U <= _Count)
        {
            if (((uint) _Ptr & 31U) != 0U)
                _invalid_parameter_noinfo_noreturn();
            // allocateBytes stored the raw pointer in the 4 bytes just before the aligned block.
            // It must lie below the block, or the call is rejected.
            uint original = *(uint*) (_Ptr - 4);
            if (original >= (uint) _Ptr)
                _invalid_parameter_noinfo_noreturn();
            uint distance = (uint) _Ptr - original;
            // The aligned block always sits between 4 and 35 bytes past the raw pointer. Example:
            // raw 0x1000 with block 0x1020 gives a distance of 32, which passes; anything outside
            // 4 to 35 is rejected.
            if (4U > distance)
                _invalid_parameter_noinfo_noreturn();
            if (distance > 35U)
                _invalid_parameter_noinfo_noreturn();
            _Ptr = (sbyte*) original;
        }
        delete(_Ptr);
    }

    /// <summary>
    /// Allocates _Count bytes, or returns null for 0. When asked, requests of 4096 bytes or more
    /// are over-allocated by 35 bytes and aligned to 32, with the raw pointer kept just before the
    /// returned block for deallocateBytes.
    /// </summary>
    internal unsafe static sbyte* allocateBytes(
      uint _Count,
      sbyte* unused,
      [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
    {
        void* block;
        if (_Count == 0U)
        {
            block = null;
        }
        else
        {
            if (uint.MaxValue < _Count)
                reportAllocationOverflow();
            if (_Try_aligned_allocation && 4096U <= _Count)
            {
                // Detects wraparound in the padded size. Example: _Count 0xFFFFFFF0 plus 35 wraps
                // to 0x13, which is not above _Count, so the overflow is reported.
                uint paddedSize = _Count + 35U;
                if (paddedSize <= _Count)
                    reportAllocationOverflow();
                void* raw = @new(paddedSize);
                if (raw == null)
                    _invalid_parameter_noinfo_noreturn();
                // Rounds raw + 35 down to a multiple of 32, which always leaves 4 to 35 bytes
                // before the block for the stored pointer. Example: raw 0x1004 gives 0x1027 &
                // 0xFFFFFFE0 = 0x1020, and 0x1004 is written at 0x101C.
                block = (void*) (((uint) raw + 35U) & 0xFFFFFFE0U);
                *(uint*) ((sbyte*) block - 4) = (uint) raw;
            }
            else
            {
                block = @new(_Count);
                if (block == null)
                    _invalid_parameter_noinfo_noreturn();
            }
        }
        return (sbyte*) block;
    }

    /// <summary>
    /// Wraps both the original load failure and the exception raised while cleaning up after it
    /// into one ModuleLoadExceptionHandlerException, so neither is lost.
    /// </summary>
    internal static void throwNestedModuleLoadException(Exception innerException, Exception nestedException) => throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);

    internal static void throwModuleLoadException(string errorMessage) => throw new b.ModuleLoadException(errorMessage);

    internal static void throwModuleLoadException(string errorMessage, Exception innerException) => throw new b.ModuleLoadException(errorMessage, innerException);

    /// <summary>
    /// Adds the handler to b.ModuleUninitializer's handler list; registerUnloadEvents uses this to
    /// hook onDomainUnload.
    /// </summary>
    internal static void registerModuleUninitializer(EventHandler handler) => b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);

    /// <summary>
    /// Rebuilds a Guid from the native 16-byte layout: a 4-byte field at offset 0, two 2-byte
    /// fields at 4 and 6, and the last 8 bytes one by one.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Guid toGuid(_GUID* guid)
    {
        byte* bytes = (byte*) guid;
        return new Guid(*(uint*) bytes, *(ushort*) (bytes + 4), *(ushort*) (bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }

    /// <summary>
    /// True only when __scrt_native_dllmain_reason is above 1.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code() => __scrt_native_dllmain_reason > 1U;

    /// <summary>
    /// Ignores the cookie and always returns 0; the KeepAlive call leaves the method with a body
    /// that does something.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static int doNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Startup is needed when ir() holds and gi is not set. It is also needed when it() holds, gp
    /// is not set, and the native startup state is still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isStartupRequired()
    {
        return (ir() && !gi) || (it() && !gp && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool readInitState() => gg;

    /// <summary>
    /// The reset methods below each put one fixed-address flag or Progress field back to its
    /// starting value.
    /// </summary>
    internal static void resetModuleLoaded() => moduleLoaded = 0;

    internal static void resetUninitializeStarted() => uninitializeStarted = 0;

    internal static void resetInitFlag() => initFlag = false;

    internal static void resetAppDomainProgress() => appDomainProgress = b.Progress.NotStarted;

    internal static void resetVtablesProgress() => vtablesProgress = b.Progress.NotStarted;

    internal static void resetNativeProgress() => nativeProgress = b.Progress.NotStarted;

    internal static void resetPerProcessProgress() => perProcessProgress = b.Progress.NotStarted;

    /// <summary>
    /// Records the failure text for this step before calling iw, so a failure inside iw is reported
    /// with that text.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static void initializeDefaultDomain(b.LanguageSupport* support)
    {
        setMessage((bi*) support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        iw();
    }

    /// <summary>
    /// Stores the failure text for this step first, then registers onDomainUnload so unloading the
    /// domain runs the exit callbacks.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void registerUnloadEvents(b.LanguageSupport* support)
    {
        setMessage((bi*) support, "The C++ module failed to load during registration for the unload events.\n");
        registerModuleUninitializer(onDomainUnload);
    }

    [SecurityCritical]
    internal static void runAppExitCallbacks() => _app_exit_callback();

    /// <summary>
    /// Native-exit callback. After _exit_callback runs it clears gi and gp; when gm is set it also
    /// runs _cexit, returns the native startup state to uninitialized and clears gm. Always returns
    /// 0.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int onNativeExit(void* cookie)
    {
        _exit_callback();
        gi = false;
        if (gm)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            gm = false;
        }
        gp = false;
        return 0;
    }

    /// <summary>
    /// Handles domain unload at most once, and only if moduleLoaded is set. It decrements gj, runs
    /// the app exit callbacks, and calls jn when that decrement reached zero.
    /// </summary>
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void onDomainUnload(object sender, EventArgs e)
    {
        // Interlocked.Exchange lets only the first caller flip uninitializeStarted from 0 to 1, so
        // repeated unload events skip the body.
        if (moduleLoaded != 0 && Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
        {
            // The decrement is taken before the callbacks run, so the decision to call jn
            // afterwards rests on the count at entry, not on anything the callbacks change.
            bool lastReference = Interlocked.Decrement(ref gj) == 0;
            runAppExitCallbacks();
            if (lastReference)
                jn();
        }
    }

    /// <summary>
    /// Undoes the gj increment made by initializeLanguageSupport: it runs the exit callbacks and
    /// calls jn if the count hit zero. An exception during this cleanup is thrown again together
    /// with the original failure.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void cleanupAfterFailure(b.LanguageSupport* support, Exception innerException)
    {
        try
        {
            bool lastReference = Interlocked.Decrement(ref gj) == 0;
            runAppExitCallbacks();
            if (lastReference)
                jn();
        }
        catch (Exception ex)
        {
            throwNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            throwNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Gives support a GCHandle slot with no target yet; setMessage and getMessage need this before
    /// their first use.
    /// </summary>
    [SecurityCritical]
    internal unsafe static b.LanguageSupport* constructLanguageSupport(b.LanguageSupport* support)
    {
        allocHandle((bi*) support);
        return support;
    }

    /// <summary>
    /// Frees the GCHandle that constructLanguageSupport created and zeroes the slot.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void destroyLanguageSupport(b.LanguageSupport* support)
    {
        freeHandle((bi*) support);
    }

    /// <summary>
    /// Sets the generic failure text, increments gj, then runs jk. On any failure it undoes the
    /// increment only if it happened, then throws ModuleLoadException with the message currently in
    /// the holder.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void initializeLanguageSupport(b.LanguageSupport* support)
    {
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            setMessage((bi*) support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try with the increment in finally runs inside a constrained region, so gj
            // and the incremented flag are updated together and cannot be split by an asynchronous
            // interruption.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref gj);
                incremented = true;
            }
            jk(support);
        }
        catch (Exception ex)
        {
            // cleanupAfterFailure may itself throw a nested exception. In that case the
            // ModuleLoadException below is never reached.
            if (incremented)
                cleanupAfterFailure(support, ex);
            throwModuleLoadException(getMessage((bi*) support), ex);
        }
        catch
        {
            if (incremented)
                cleanupAfterFailure(support, null);
            throwModuleLoadException(getMessage((bi*) support), null);
        }
    }

    /// <summary>
    /// The holder's first int is a GCHandle in integer form; its target is read back as the message
    /// string.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string getMessage(bi* holder)
    {
        return (string) ((GCHandle) new IntPtr(*(int*) holder)).Target;
    }

    /// <summary>
    /// Replaces the target of the existing handle in place, so no handle is allocated; allocHandle
    /// must have run first.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static bi* setMessage(bi* holder, string message)
    {
        GCHandle handle = (GCHandle) new IntPtr(*(int*) holder);
        handle.Target = message;
        return holder;
    }

    /// <summary>
    /// Frees the handle and writes 0 into the slot. Calling this again, or getMessage afterwards,
    /// would use a zero handle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void freeHandle(bi* holder)
    {
        GCHandle handle = (GCHandle) new IntPtr(*(int*) holder);
        handle.Free();
        *(int*) holder = 0;
    }

    /// <summary>
    /// Allocates a GCHandle with a null target and stores its integer form in the holder's first
    /// int.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static bi* allocHandle(bi* holder)
    {
        *(int*) holder = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToInt32();
        return holder;
    }

    /// <summary>
    /// Returns the lock handle boxed as a GCHandle value, or null when lockHandle is null.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType getLockObject()
    {
        if (lockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(lockHandle));
        }
        return null;
    }

    /// <summary>
    /// Clears lockHandle, then passes the new lock object to ka.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void createLock(object value)
    {
        lockHandle = null;
        ka(value);
    }

    /// <summary>
    /// Reports whether kb() yields a non-null result.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool isLockCreated() => kb() != null;

    /// <summary>
    /// Creates a lock object on first use and restarts the count at 0, then increments. Example:
    /// the first call leaves lockRefCount at 1.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void addLockReference()
    {
        if (!isLockCreated())
        {
            createLock(new object());
            lockRefCount = 0;
        }
        ++lockRefCount;
    }

    /// <summary>
    /// Each call undoes one addLockReference; kc runs only when the count drops to exactly 0.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void removeLockReference()
    {
        --lockRefCount;
        if (lockRefCount != 0)
            return;
        kc();
    }

    /// <summary>
    /// Adds a reference, then reports whether the lock exists, so callers set up their lists only
    /// when it does.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool acquireLockReference()
    {
        addLockReference();
        return isLockCreated();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void releaseLockReference() => removeLockReference();

    /// <summary>
    /// Allocates 128 bytes of unmanaged memory for the module at-exit list and stores the encoded
    /// pointer in both gz and hd, with ha set to 32. Returns 1 only when the lock reference
    /// succeeded, otherwise 0 with nothing allocated.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (acquireLockReference())
        {
            gz = EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
            hd = gz;
            ha = 32U;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Builds an empty domain at-exit list: 128 bytes, both ends pointing at the encoded start,
    /// size 32. It returns 1 even when the lock is unavailable, in which case the fields are left
    /// as they were.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        if (acquireLockReference())
        {
            __onexitend_app_domain = __onexitbegin_app_domain = EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    /// <summary>
    /// Takes the handle of the module that defines b.ThisModule; resolveFunctionPointer resolves
    /// its tokens against this module.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle getThisModuleHandle()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the incoming value as a metadata method token, resolves it against this module, and
    /// returns the native entry point of the resulting method.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> resolveFunctionPointer(delegate*<void*> methodToken)
    {
        return (delegate*<void*>) getThisModuleHandle().ResolveMethodHandle((int) methodToken).GetFunctionPointer().ToPointer();
    }
}
