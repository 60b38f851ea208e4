/*
 * Declares the COM message-filter interface and an implementation of it. Once registered on a
 * thread, it makes outgoing COM calls that were rejected as busy retry at once instead of failing.
 */
using System;
using System.Runtime.InteropServices;

namespace ProofreadingApp.Services
{
    /// <summary>
    /// The interface ID and the method order must stay as declared, because COM calls these methods
    /// through the interface table in that order. PreserveSig keeps the int results as raw return
    /// codes.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

    /// <summary>
    /// 他プロセスの COM サーバー（Word, Excel, Outlook 等）が
    /// ダイアログ表示中や多重 RPC 呼び出しで RPC_E_CALL_REJECTED (0x80010001)
    /// を返した際にリトライ可能なようにするメッセージフィルター。
    /// </summary>
    public class ComMessageFilter : IOleMessageFilter
    {
        // CoRegisterMessageFilter は ole32.dll に存在する
        [DllImport("Ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        /// <summary>
        /// Applies to the calling thread only, and the filter it replaces is discarded.
        /// </summary>
        public static void Register()
        {
            IOleMessageFilter newFilter = new ComMessageFilter();
            IOleMessageFilter oldFilter = null;
            CoRegisterMessageFilter(newFilter, out oldFilter);
        }

        public static void Revoke()
        {
            IOleMessageFilter oldFilter = null;
            // Passing null removes this thread's filter.
            CoRegisterMessageFilter(null, out oldFilter);
        }

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return 0; // SERVERCALL_ISHANDLED
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // dwRejectType == 2 (SERVERCALL_RETRYLATER) — サーバーがビジー
            if (dwRejectType == 2)
            {
                return 99; // 即時リトライ
            }
            // Any other reject type cancels the call, so the caller receives the rejection error.
            return -1; // キャンセル
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return 2; // PENDINGMSG_WAITDEFPROCESS
        }
    }
}
