using System;
using System.Collections.Generic;
using System.Threading;
using Briritor.LiveMap;
using UnityEngine;

namespace VoiceRadio
{
    public sealed partial class VoiceRadioBehaviour : MonoBehaviour
    {
        // ---- constants ------------------------------------------------------

        /// <summary>Put after a website caller's name, on the tap and the panel.</summary>
        private const string WebTag = " (web)";

        /// <summary>Put after a voice from another mod, such as the detectors or the dispatcher.</summary>
        private const string ModTag = " (AI)";

        /// <summary>A radio stream with no packet for this long is closed as if its end had come.</summary>
        private const float RadioTimeout = 1f;

        /// <summary>A mod or website voice heard nothing from for this long is dropped, audio and all.</summary>
        private const float ModVoiceForget = 30f;

        /// <summary>While the radio key is held, a keep-alive goes out when nothing else did for this long.</summary>
        private const float KeepAliveInterval = 0.25f;

        /// <summary>The settings window's id; the live map's window has its own.</summary>
        private const int WindowId = 0x56524144;

        /// <summary>Every text field of ours is named starting with this, so focus on one is known.</summary>
        private const string NameControl = "VoiceRadioName";

        /// <summary>Where a player goes when an update can't be fetched.</summary>
        private const string HubWebsite = "https://railroaderhub.com";

        // ---- set up once ----------------------------------------------------

        private VoiceSettings _settings;
        private bool _settingsDirty;
        private float _saveAt;
        private string _modDir;
        // Website and mod callbacks are honoured only on the thread that made this component.
        private readonly int _mainThread = Thread.CurrentThread.ManagedThreadId;

        private Transform _audioRoot;
        private AudioSource _localFx;
        private AudioClip _keyUpClip, _tailClip, _tailBeepClip, _micOnClip, _micOffClip, _channelClip;

        // ---- world and Steam ------------------------------------------------

        private bool _world;
        private SteamTransport _transport;
        private bool _steamReady;
        private string _steamError;
        private float _nextSteamTry;
        private ulong _localId;
        private Action<ulong, byte[], int> _onPacket;
        // The frame time, for OnPacket, which is handed no time of its own.
        private float _now;
        private float _nextRoster, _nextNameRefresh, _nextHelloCheck, _nextTunnelLook;
        private string _rosterProblem;
        private Peer _loopback;
        private bool _loopbackEnabled;
        private int _peersReached;

        // ---- transmitting ---------------------------------------------------

        private ushort _txId;
        private ushort _seq;
        private bool _txFirstPacket;
        private bool _proxLatched;
        private float _myLevel;

        // The player's own radio as the others hear it, for the tap.
        private RadioEffect _tapFx;
        private bool _tapFxStatic;

        // ---- channels and the host's plan ----------------------------------

        // The peer whose plan is followed; 0 while hosting, alone, or before a plan came.
        private ulong _hostPlanFrom;
        private string[] _hostNames;
        // The plan last sent, so it goes out again only when it changes.
        private readonly byte[] _planBytes = new byte[512];
        private readonly byte[] _planSent = new byte[512];
        private int _planSentLength;

        // ---- mod voices, website voices and speech --------------------------

        private ModLine _modLine;
        private ushort _modTxId;
        private ModLine _webLine;
        private string _webTalk;
        private ushort _webTxId;
        // The website talk waiting behind the one on the air.
        private string _nextTalk, _nextName;
        private int _nextChannel;
        private bool _nextEnded;
        private SpeechLine _speech;

        // ---- the window and the overlay -------------------------------------

        private UiTheme _theme;
        private float _themeRetryAt;
        private ClickBlocker _blocker, _radioBlocker, _ordersBlocker;
        private bool _menuOpen;
        private int _tab, _lastTab;
        private Vector2 _scroll;
        private bool _fieldFocused;
        private bool _gameKeysPaused;
        // Which key a rebind listens for ("prox", "radio", "menu", "panel"), or null.
        private string _rebinding;
        private float _hintUntil;
        private float _hudBottom;
        private float _nextMicDeviceRefresh;
        private string _myLocomotive;
        private Rect _ordersRect;

        // The handheld radio panel.
        private Rect _radioRect;
        private bool _radioDrag;
        private Vector2 _radioDragOffset;
        private bool _radioPartsBuilt, _radioPartsKeypad;
        private string _lcdNameFor;
        private float _lcdNameScale;
        private int _lcdNameSize;

        // ---- updates --------------------------------------------------------

        private Updater _updater;
        private float _updateCheckAt;
        // Set by Check now, so the next check only looks; every other check installs.
        private bool _updateCheckOnly;
        private Updater.Status _updState;
        private bool _updLatestTest, _updInstalledTest;
        private bool _runningTest;
        private float _updateToastUntil;

        /// <summary>The channel names in force: the host's plan when following one, else the player's own.</summary>
        private IList<string> ChannelNames => FollowsHost ? _hostNames : _settings.channelNames;

        /// <summary>Joined to someone else's game and holding their plan.</summary>
        private bool FollowsHost => _hostPlanFrom != 0 && _hostNames != null && !HostsGame();
    }
}
