namespace VoiceRadio;

// 読み上げ要求の、いま手間取っているところ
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
