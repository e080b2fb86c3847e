/*
 * Sends the mod's messages to the mod logger handed over by Init or, until then, to Unity's
 * console with a "[VoiceRadio]" prefix. Any exception thrown while writing is swallowed, so a log
 * call never fails its caller.
 */
using System;
using System.Collections.Generic;
using Railroader.Modding;
using UnityEngine;

namespace VoiceRadio {
	internal static class Log {
		private static readonly HashSet<string> _once = new HashSet<string>();
		private static IModLogger _logger;
		internal static IModLogger Logger { get { return _logger; } }
		public static void Init( IModLogger logger ) { _logger = logger; _once.Clear(); }
		public static void Info( string message ) { try { if( _logger != null ) _logger.Info( message ); else Debug.Log( "[VoiceRadio] " + message ); } catch { } }
		public static void Warn( string message ) { try { if( _logger != null ) _logger.Warning( message ); else Debug.LogWarning( "[VoiceRadio] " + message ); } catch { } }
		public static void Error( string message, Exception e = null ) {
			try {
				if( _logger != null ) {
					if( e != null ) _logger.Error( e, message );
					else _logger.Error( message );
				} else
					Debug.LogError( "[VoiceRadio] " + message + ( e == null ? "" : ": " + e ) );
			} catch { }
		}
		/// <summary>
		/// Only the first warning for each key is written until Init empties the set; later ones
		/// with that key are dropped whatever their message.
		/// </summary>
		public static void WarnOnce( string key, string message ) { if( _once.Add( key ) ) Warn( message ); }
	}
}
