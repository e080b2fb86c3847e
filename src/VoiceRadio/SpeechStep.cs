namespace VoiceRadio;

// Where a line to be spoken stands now
internal enum SpeechStep
{
    /// <summary>
    /// Zero, so an unset SpeechStep reads as Making.
    /// </summary>
    Making,
    Waiting,
    Send,
    Failed
}
