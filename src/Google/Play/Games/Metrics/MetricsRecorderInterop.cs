/*
 * Makes the C functions exported by a native metrics recorder library callable from managed code
 * through P/Invoke, behind the IMetricsRecorderInterop interface. The private NativeMethods class
 * declares one import per export. Each public method passes its arguments to the matching import
 * and returns the result unchanged, adding no checks, state or locking of its own. The calls set
 * up and shut down the recorder, read and merge session and global state as serialized bytes, set
 * cookie, OAuth and experiment tokens, and log instant, high-frequency, histogram, summarized and
 * duration events. Events go either to the global recorder or to an account whose id comes from
 * AddAccount.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Google.Play.Games.Metrics {
/// <summary>
/// Wrapper around the MetricsRecorder plugin DLL that implements the IMetricsRecorderInterop interface.
/// </summary>
public class MetricsRecorderInterop : IMetricsRecorderInterop {
  /// <summary>
  /// Every import uses the Cdecl convention and names its export through EntryPoint, so the C#
  /// names may differ from the snake_case exports. Native signatures must match exactly: C# int is
  /// 32-bit, long is 64-bit and ulong is unsigned 64-bit. The library is loaded on the first call
  /// to any import, so a missing file shows up there as DllNotFoundException and a missing export
  /// as EntryPointNotFoundException.
  /// </summary>
  private static class NativeMethods {
    /// <summary>
    /// MarshalAs U1 reads the native result as a one-byte bool; without it the marshaler would
    /// expect a four-byte Win32 BOOL. A byte array crosses as a pointer to its first element, so
    /// its length must travel as a separate argument.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "initialize_recorder",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool InitializeRecorder(
        int logSource, [In] byte[] serializedBattlestarClientInfo, int clientInfoSize);

    /// <summary>
    /// [Out] lets native code write into the caller's buffer. The capacity is a 64-bit count here,
    /// while the merge calls take 32-bit sizes. The 64-bit result is returned as is.
    /// </summary>
    [DllImport(RecorderDllName, CharSet = CharSet.Ansi, EntryPoint = "get_session_invariants",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern long GetSessionInvariants(
        [Out] byte[] invariantsBuffer, long invariantsBufferSize);

    /// <summary>
    /// Native code sees only the pointer and invariantsSize, so the array may be larger than the
    /// data, but never smaller than the size given.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "merge_session_invariants",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool MergeSessionInvariants(
        [In] byte[] serializedSessionInvariants, int invariantsSize);

    /// <summary>
    /// Uses the same buffer-and-capacity form as GetSessionInvariants. The array is pinned only for
    /// the call, so native code cannot keep using the pointer after it returns.
    /// </summary>
    [DllImport(RecorderDllName, CharSet = CharSet.Ansi, EntryPoint = "get_global_state",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern long GetGlobalState([Out] byte[] globalStateBuffer, long bufferSize);

    [DllImport(RecorderDllName, EntryPoint = "merge_global_state",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool MergeGlobalState([In] byte[] serializedGlobalState, int globalStateSize);

    /// <summary>
    /// With no CharSet set, the string is passed as a null-terminated ANSI copy that lives only for
    /// the call. Characters outside the system code page may not survive, and a null string arrives
    /// as a null pointer.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "set_zwieback_cookie",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetZwiebackCookie(string cookie);

    /// <summary>
    /// The keyed and unkeyed token calls take the same byte-and-length pair; the keyed ones add an
    /// int key, which ClearKeyedExperimentToken also takes.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "set_experiment_token",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetExperimentToken([In] byte[] experimentTokenBytes, int bytesLength);

    [DllImport(RecorderDllName, EntryPoint = "set_keyed_experiment_token",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetKeyedExperimentToken(
        int key, [In] byte[] experimentTokenBytes, int bytesLength);

    [DllImport(RecorderDllName, EntryPoint = "clear_experiment_token",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void ClearExperimentToken();

    [DllImport(RecorderDllName, EntryPoint = "clear_keyed_experiment_token",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void ClearKeyedExperimentToken(int key);

    /// <summary>
    /// Marshaled like the cookie: an ANSI copy that is valid only during the call.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "set_oauth_token",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetOauthToken(string newOAuthToken);

    [DllImport(RecorderDllName, EntryPoint = "add_test_code",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddTestCode(int testCode);

    /// <summary>
    /// The instant-event imports differ only in what comes with the int event code: a 64-bit
    /// descriptor or metric value, a serialized details buffer with its length, package strings
    /// with an int version code, or pairs of these.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "add_instant_event",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEvent(int eventCode);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_descriptor",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithDescriptor(int eventCode, long descriptor);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_metric",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithMetric(int eventCode, long metricValue);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_serialized_details",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithSerializedDetails(
        int eventCode, [In] byte[] serializedDetails, int detailsSize);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_descriptor_and_serialized_details",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithDescriptorAndSerializedDetails(
        int eventCode, long descriptor, [In] byte[] serializedDetails, int detailsSize);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_metric_and_serialized_details",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithMetricAndSerializedDetails(
        int eventCode, long metricValue, [In] byte[] serializedDetails, int detailsSize);

    /// <summary>
    /// Package name and version strings are marshaled as ANSI copies, the same way as the cookie.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_package_name",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithPackageName(int eventCode, string packageName);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_package_details",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithPackageDetails(
        int eventCode, string packageName, string versionString, int versionCode);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_descriptor_and_package_name",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithDescriptorAndPackageName(
        int eventCode, long descriptor, string packageName);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_descriptor_and_package_details",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithDescriptorAndPackageDetails(
        int eventCode, long descriptor, string packageName, string versionString, int versionCode);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_metric_and_package_name",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithMetricAndPackageName(int eventCode, long metricValue,
                                                                      string packageName);

    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_with_metric_and_package_details",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddInstantEventWithMetricAndPackageDetails(
        int eventCode, long metricValue, string packageName, string versionString, int versionCode);

    /// <summary>
    /// The high-frequency imports come in plain and step forms, with and without a descriptor; the
    /// plain forms pass no step argument.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "increment_high_frequency_event",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void IncrementHighFrequencyEvent(int eventCode);

    /// <summary>
    /// The only global event import that returns a bool, again read as one byte.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "merge_summarized_metric",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool MergeSummarizedMetric(
        int eventCode, [In] byte[] serializedDetails, int detailsSize);

    [DllImport(RecorderDllName, EntryPoint = "increment_high_frequency_event_step",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void IncrementHighFrequencyEventStep(int eventCode, long step);

    [DllImport(RecorderDllName, EntryPoint = "increment_high_frequency_descriptor_event",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void IncrementHighFrequencyDescriptorEvent(int eventCode, long descriptor);

    [DllImport(RecorderDllName, EntryPoint = "increment_high_frequency_descriptor_event_step",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void IncrementHighFrequencyDescriptorEventStep(
        int eventCode, long descriptor, long step);

    [DllImport(RecorderDllName, EntryPoint = "increment_histogram_metric",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void IncrementHistogramMetric(int eventCode, long metricValue);

    /// <summary>
    /// Returns an unsigned 64-bit id, which EndDurationEvent or CancelDurationEvent take back
    /// later.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "start_duration_event",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong StartDurationEvent(int eventCode);

    [DllImport(RecorderDllName, EntryPoint = "end_duration_event",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool EndDurationEvent(ulong durationEventId);

    [DllImport(RecorderDllName, EntryPoint = "cancel_duration_event",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CancelDurationEvent(ulong durationEventId);

    /// <summary>
    /// Takes a duration in milliseconds that was already measured, so no start id is involved.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "add_duration_event",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void AddDurationEvent(int eventCode, long durationMs);

    [DllImport(RecorderDllName, EntryPoint = "start_new_session",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void StartNewSession();

    [DllImport(RecorderDllName, EntryPoint = "shutdown_recorder",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void ShutdownRecorder();

    /// <summary>
    /// A StringBuilder is marshaled as a writable character buffer and copied back after the call.
    /// len tells native code how much it may write, so the builder's capacity should be at least
    /// len.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "get_last_batch_debug_string",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern void GetLastBatchDebugString(StringBuilder str, int len);

    /// <summary>
    /// The int returned here is the accountId that RemoveAccount and every for-account import take.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "add_account",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern int AddAccount();

    [DllImport(RecorderDllName, EntryPoint = "remove_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool RemoveAccount(int accountId);

    [DllImport(RecorderDllName, EntryPoint = "set_access_token_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SetAccessTokenForAccount(int accountId, string newOAuthToken);

    /// <summary>
    /// Apart from StartDurationEventForAccount, which returns an id, every per-account import
    /// returns a one-byte bool. The imports that carry details pass them as a serialized buffer
    /// with a 32-bit length.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "add_instant_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool AddInstantEventForAccount(
        int accountId, int eventCode, [In] byte[] serializedDetails, int detailsSize);

    /// <summary>
    /// Unlike the global IncrementHighFrequencyEvent, the per-account form always takes a step.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "increment_high_frequency_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool IncrementHighFrequencyEventForAccount(
        int accountId, int eventCode, long step);

    [DllImport(RecorderDllName, EntryPoint = "increment_high_frequency_descriptor_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool IncrementHighFrequencyDescriptorEventForAccount(
        int accountId, int eventCode, long descriptor, long step, [In] byte[] serializedDetails,
        int detailsSize);

    [DllImport(RecorderDllName, EntryPoint = "increment_histogram_metric_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool IncrementHistogramMetricForAccount(
        int accountId, int eventCode, long metricValue, [In] byte[] serializedDetails,
        int detailsSize);

    [DllImport(RecorderDllName, EntryPoint = "merge_summarized_metric_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool MergeSummarizedMetricForAccount(
        int accountId, int eventCode, [In] byte[] serializedDetails, int detailsSize);

    /// <summary>
    /// The returned id goes back to the End or Cancel for-account import together with the same
    /// accountId.
    /// </summary>
    [DllImport(RecorderDllName, EntryPoint = "start_duration_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong StartDurationEventForAccount(int accountId, int eventCode);

    [DllImport(RecorderDllName, EntryPoint = "end_duration_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool EndDurationEventForAccount(int accountId, ulong durationEventId);

    [DllImport(RecorderDllName, EntryPoint = "cancel_duration_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CancelDurationEventForAccount(int accountId, ulong durationEventId);

    [DllImport(RecorderDllName, EntryPoint = "add_duration_event_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool AddDurationEventForAccount(int accountId, int eventCode, long durationMs);

    [DllImport(RecorderDllName, EntryPoint = "increment_summarized_metric_for_account",
               CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool IncrementSummarizedMetricForAccount(
        int accountId, int eventCode, long metricValue, [In] byte[] serializedDetails,
        int detailsSize);
  }

  /// <summary>
  /// Must be a compile-time constant because DllImport arguments have to be constants. Changing it
  /// redirects every import in NativeMethods at once.
  /// </summary>
  public const string RecorderDllName = "recorder_delegate_lib.dll";

  /// <summary>
  /// clientInfoSize must not exceed the array's length. Nothing here compares the two, and native
  /// code gets only a pointer.
  /// </summary>
  public bool InitializeRecorder(int logSource,
                                 byte[] serializedBattlestarClientInfo, int clientInfoSize) {
    return NativeMethods.InitializeRecorder(logSource, serializedBattlestarClientInfo,
                                            clientInfoSize);
  }

  /// <summary>
  /// invariantsBuffer must hold at least invariantsBufferSize bytes. The result is returned
  /// unchanged for the caller to interpret.
  /// </summary>
  public long GetSessionInvariants(byte[] invariantsBuffer, long invariantsBufferSize) {
    return NativeMethods.GetSessionInvariants(invariantsBuffer, invariantsBufferSize);
  }

  public bool MergeSessionInvariants(byte[] serializedSessionInvariants, int invariantsSize) {
    return NativeMethods.MergeSessionInvariants(serializedSessionInvariants, invariantsSize);
  }

  public long GetGlobalState(byte[] globalStateBuffer, long bufferSize) {
    return NativeMethods.GetGlobalState(globalStateBuffer, bufferSize);
  }

  public bool MergeGlobalState(byte[] serializedGlobalState, int globalStateSize) {
    return NativeMethods.MergeGlobalState(serializedGlobalState, globalStateSize);
  }

  /// <summary>
  /// The cookie string is copied for the call only; this class keeps no reference to it.
  /// </summary>
  public void SetZwiebackCookie(string cookie) {
    NativeMethods.SetZwiebackCookie(cookie);
  }

  public void SetExperimentToken(byte[] experimentTokenBytes, int bytesLength) {
    NativeMethods.SetExperimentToken(experimentTokenBytes, bytesLength);
  }

  public void SetKeyedExperimentToken(int key, byte[] experimentTokenBytes, int bytesLength) {
    NativeMethods.SetKeyedExperimentToken(key, experimentTokenBytes, bytesLength);
  }

  public void ClearExperimentToken() {
    NativeMethods.ClearExperimentToken();
  }

  public void ClearKeyedExperimentToken(int key) {
    NativeMethods.ClearKeyedExperimentToken(key);
  }

  /// <summary>
  /// The token is not stored on the managed side; each call replaces nothing here and only forwards
  /// the string.
  /// </summary>
  public void SetOauthToken(string newOAuthToken) {
    NativeMethods.SetOauthToken(newOAuthToken);
  }

  public void AddTestCode(int testCode) {
    NativeMethods.AddTestCode(testCode);
  }

  public void AddInstantEvent(int eventCode) {
    NativeMethods.AddInstantEvent(eventCode);
  }

  public void AddInstantEventWithDescriptor(int eventCode, long descriptor) {
    NativeMethods.AddInstantEventWithDescriptor(eventCode, descriptor);
  }

  public void AddInstantEventWithMetric(int eventCode, long metricValue) {
    NativeMethods.AddInstantEventWithMetric(eventCode, metricValue);
  }

  /// <summary>
  /// detailsSize must not be larger than serializedDetails.Length, because native code reads that
  /// many bytes from the array's start.
  /// </summary>
  public void AddInstantEventWithSerializedDetails(
      int eventCode, byte[] serializedDetails, int detailsSize) {
    NativeMethods.AddInstantEventWithSerializedDetails(eventCode, serializedDetails, detailsSize);
  }

  public void AddInstantEventWithDescriptorAndSerializedDetails(
      int eventCode, long descriptor, byte[] serializedDetails, int detailsSize) {
    NativeMethods.AddInstantEventWithDescriptorAndSerializedDetails(eventCode, descriptor,
                                                                    serializedDetails,
                                                                    detailsSize);
  }

  public void AddInstantEventWithMetricAndSerializedDetails(
      int eventCode, long metricValue, byte[] serializedDetails, int detailsSize) {
    NativeMethods.AddInstantEventWithMetricAndSerializedDetails(eventCode, metricValue,
                                                                serializedDetails, detailsSize);
  }

  public void AddInstantEventWithPackageName(int eventCode, string packageName) {
    NativeMethods.AddInstantEventWithPackageName(eventCode, packageName);
  }

  public void AddInstantEventWithPackageDetails(
      int eventCode, string packageName, string versionString, int versionCode) {
    NativeMethods.AddInstantEventWithPackageDetails(eventCode, packageName, versionString,
                                                    versionCode);
  }

  public void AddInstantEventWithDescriptorAndPackageName(
      int eventCode, long descriptor, string packageName) {
    NativeMethods.AddInstantEventWithDescriptorAndPackageName(eventCode, descriptor, packageName);
  }

  public void AddInstantEventWithDescriptorAndPackageDetails(
      int eventCode, long descriptor, string packageName, string versionString, int versionCode) {
    NativeMethods.AddInstantEventWithDescriptorAndPackageDetails(
        eventCode, descriptor, packageName, versionString, versionCode);
  }

  public void AddInstantEventWithMetricAndPackageName(int eventCode, long metricValue,
                                                      string packageName) {
    NativeMethods.AddInstantEventWithMetricAndPackageName(eventCode, metricValue, packageName);
  }

  public void AddInstantEventWithMetricAndPackageDetails(int eventCode, long metricValue,
                                                         string packageName, string versionString,
                                                         int versionCode) {
    NativeMethods.AddInstantEventWithMetricAndPackageDetails(eventCode, metricValue, packageName,
                                                             versionString, versionCode);
  }

  /// <summary>
  /// Takes no step; IncrementHighFrequencyEventStep is the form that adds an explicit count.
  /// </summary>
  public void IncrementHighFrequencyEvent(int eventCode) {
    NativeMethods.IncrementHighFrequencyEvent(eventCode);
  }

  public bool MergeSummarizedMetric(int eventCode, byte[] serializedDetails, int detailsSize) {
    return NativeMethods.MergeSummarizedMetric(eventCode, serializedDetails, detailsSize);
  }

  public void IncrementHighFrequencyEventStep(int eventCode, long step) {
    NativeMethods.IncrementHighFrequencyEventStep(eventCode, step);
  }

  public void IncrementHighFrequencyDescriptorEvent(int eventCode, long descriptor) {
    NativeMethods.IncrementHighFrequencyDescriptorEvent(eventCode, descriptor);
  }

  public void IncrementHighFrequencyDescriptorEventStep(int eventCode, long descriptor, long step) {
    NativeMethods.IncrementHighFrequencyDescriptorEventStep(eventCode, descriptor, step);
  }

  public void IncrementHistogramMetric(int eventCode, long metricValue) {
    NativeMethods.IncrementHistogramMetric(eventCode, metricValue);
  }

  /// <summary>
  /// Callers must keep the returned id for EndDurationEvent or CancelDurationEvent, since this
  /// class does not track open durations.
  /// </summary>
  public ulong StartDurationEvent(int eventCode) {
    return NativeMethods.StartDurationEvent(eventCode);
  }

  public bool EndDurationEvent(ulong durationEventId) {
    return NativeMethods.EndDurationEvent(durationEventId);
  }

  public bool CancelDurationEvent(ulong durationEventId) {
    return NativeMethods.CancelDurationEvent(durationEventId);
  }

  /// <summary>
  /// Suits durations timed elsewhere. The milliseconds value is passed through without any start
  /// id.
  /// </summary>
  public void AddDurationEvent(int eventCode, long durationMs) {
    NativeMethods.AddDurationEvent(eventCode, durationMs);
  }

  public void StartNewSession() {
    NativeMethods.StartNewSession();
  }

  /// <summary>
  /// All instances call the same loaded library through static imports, so shutting down through
  /// one instance affects calls made through any other.
  /// </summary>
  public void ShutdownRecorder() {
    NativeMethods.ShutdownRecorder();
  }

  /// <summary>
  /// The text lands in str rather than being returned, so read it after the call. For example, pass
  /// new StringBuilder(1024) with len 1024.
  /// </summary>
  public void GetLastBatchDebugString(StringBuilder str, int len) {
    NativeMethods.GetLastBatchDebugString(str, len);
  }

  /// <summary>
  /// Keep the returned id; it is the only handle for this account in RemoveAccount and the
  /// for-account methods below.
  /// </summary>
  public int AddAccount() {
    return NativeMethods.AddAccount();
  }

  public bool RemoveAccount(int accountId) {
    return NativeMethods.RemoveAccount(accountId);
  }

  /// <summary>
  /// Per-account counterpart of SetOauthToken. It returns the native bool unchanged instead of
  /// discarding it.
  /// </summary>
  public bool SetAccessTokenForAccount(int accountId, string newOAuthToken) {
    return NativeMethods.SetAccessTokenForAccount(accountId, newOAuthToken);
  }

  public bool AddInstantEventForAccount(
      int accountId, int eventCode, byte[] serializedDetails, int detailsSize) {
    return NativeMethods.AddInstantEventForAccount(accountId, eventCode, serializedDetails,
                                                   detailsSize);
  }

  public bool IncrementHighFrequencyEventForAccount(int accountId, int eventCode, long step) {
    return NativeMethods.IncrementHighFrequencyEventForAccount(accountId, eventCode, step);
  }

  /// <summary>
  /// Both a descriptor and a step are required here, plus a details buffer whose size must not
  /// exceed its array.
  /// </summary>
  public bool IncrementHighFrequencyDescriptorEventForAccount(
      int accountId, int eventCode, long descriptor, long step, byte[] serializedDetails,
      int detailsSize) {
    return NativeMethods.IncrementHighFrequencyDescriptorEventForAccount(
        accountId, eventCode, descriptor, step, serializedDetails, detailsSize);
  }

  public bool IncrementHistogramMetricForAccount(
      int accountId, int eventCode, long metricValue, byte[] serializedDetails, int detailsSize) {
    return NativeMethods.IncrementHistogramMetricForAccount(accountId, eventCode, metricValue,
                                                            serializedDetails, detailsSize);
  }

  public bool MergeSummarizedMetricForAccount(int accountId, int eventCode,
                                              byte[] serializedDetails, int detailsSize) {
    return NativeMethods.MergeSummarizedMetricForAccount(accountId, eventCode, serializedDetails,
                                                         detailsSize);
  }

  /// <summary>
  /// The returned id is meaningful only with the same accountId in EndDurationEventForAccount or
  /// CancelDurationEventForAccount.
  /// </summary>
  public ulong StartDurationEventForAccount(int accountId, int eventCode) {
    return NativeMethods.StartDurationEventForAccount(accountId, eventCode);
  }

  public bool EndDurationEventForAccount(int accountId, ulong durationEventId) {
    return NativeMethods.EndDurationEventForAccount(accountId, durationEventId);
  }

  public bool CancelDurationEventForAccount(int accountId, ulong durationEventId) {
    return NativeMethods.CancelDurationEventForAccount(accountId, durationEventId);
  }

  /// <summary>
  /// Like AddDurationEvent, but scoped to one account and returning the native bool.
  /// </summary>
  public bool AddDurationEventForAccount(int accountId, int eventCode, long durationMs) {
    return NativeMethods.AddDurationEventForAccount(accountId, eventCode, durationMs);
  }

  /// <summary>
  /// Takes the same arguments as IncrementHistogramMetricForAccount, but calls a different export.
  /// </summary>
  public bool IncrementSummarizedMetricForAccount(
      int accountId, int eventCode, long metricValue, byte[] serializedDetails, int detailsSize) {
    return NativeMethods.IncrementSummarizedMetricForAccount(accountId, eventCode, metricValue,
                                                             serializedDetails, detailsSize);
  }
}
}
