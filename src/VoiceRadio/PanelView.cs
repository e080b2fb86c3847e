namespace VoiceRadio;

// 部品の呼び名
internal enum RadioPart
{
    Antenna, Knob, Body, Led, Brand, Collapse, Close,
    Lcd, LcdCh, LcdNumber, LcdName, LcdStatus, Prev, Next, Key
}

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
