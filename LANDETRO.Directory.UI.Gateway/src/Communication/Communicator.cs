/*
 * Traces backend calls under the category "RemoteCommunication". A RemoteInfo created at the start
 * of a call and disposed at its end, typically by a using block, brackets that call's output
 * between a start line and an end line. SingletonManagement holds the static trace helpers and a
 * few shared constants.
 */
using System.Security.Principal;
using System.Net.Configuration;
using LANDETRO.Directory.Data;
using LANDETRO.Directory.Base;
using System.Diagnostics;
using System;

namespace LANDETRO.Directory.UI.Gateway.Communication
{
    public class RemoteInfo : IDisposable
    {
        private string MethodName;
        private WindowsImpersonationContext context;

        /// <summary>
        /// Writes "INFO: name &gt;&gt;" at once; Dispose later writes "INFO: &lt;&lt; name".
        /// </summary>
        public RemoteInfo( string methodName )
        {
            MethodName = methodName;
            SingletonManagement.LogStartCall( MethodName );
        }

        /// <summary>
        /// Implemented explicitly, so it runs through a using statement or an IDisposable
        /// reference, not as a call on a RemoteInfo variable.
        /// </summary>
        void IDisposable.Dispose( )
        {
            SingletonManagement.LogEndCall( MethodName );
            if ( context != null )
                context.Dispose( );
        }
    }

    /// <summary>
    /// Holds only constants and static methods, so no instance is ever needed.
    /// </summary>
    public struct SingletonManagement
    {
        public const int SingletonCacheLifetimeMins = 2;

        private const string DiagnosticsCategory = "RemoteCommunication";

        public const string MARExceptionString = "GFIMAR_Exception";
        public const string MARException_DataStoreCoreException = "DataStoreCoreException_CoreError";

        public static void LogInfo( string infoMsg )
        {
            Trace.WriteLine( "INFO: " + infoMsg, DiagnosticsCategory );
        }

        public static void LogStartCall( string remoteMethodName )
        {
            Trace.WriteLine( string.Format( "INFO: {0} >>", remoteMethodName ), DiagnosticsCategory );
        }

        public static void LogEndCall( string remoteMethodName )
        {
            Trace.WriteLine( string.Format( "INFO: << {0} ", remoteMethodName ), DiagnosticsCategory );
        }

        /// <summary>
        /// A blank extraInfo logs only the exception; otherwise the text follows "Details:".
        /// </summary>
        public static void LogError( System.Exception ex, string extraInfo = "" )
        {
            if ( string.IsNullOrWhiteSpace( extraInfo ) )
            {
                Trace.WriteLine( "ERROR: Exception during backend communication, Exception: " + ex, DiagnosticsCategory );
            }
            else
            {
                Trace.WriteLine( string.Format( "ERROR: Exception during backend communication, Exception: {0}, Details: {1}", ex, extraInfo ), DiagnosticsCategory );
            }
        }

        public static void LogError( string extraInfo )
        {
            Trace.WriteLine( "ERROR: During backend communication, Details: " + extraInfo, DiagnosticsCategory );
        }
    }
}
