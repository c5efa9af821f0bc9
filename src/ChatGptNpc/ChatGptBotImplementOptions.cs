using FrostweepGames.Plugins.GoogleCloud.TextToSpeech.Enumerators;

namespace ChatGptNpc
{
    /// <summary>
    /// Option values copied into ChatBotNpc by InitChatBotNpc; SpeechRecognitionContextWords is not
    /// among the copied fields.
    /// </summary>
    public abstract class ChatGptBotImplementOptions
    {
        //puoi passare le frasi di contesto che servono allo speech recognition per migliorare
        //il risultato. Tali frasi devono essere comuni a ogni domanda da fare e, ovviamente, tenere conto
        //delle parole che si ritiene possano non dare un buon risultato dallo speech recognition
        //Esempio: mappa, ambiente
        public string SpeechRecognitionContextWords;
        public ChatBotNpc.TtsSystem TtsSystem;
        public SsmlVoiceGender ttsVoiceGender;

        public string TtsLanguageCode;

        public string TtsVoiceName;

        /// <summary>
        /// ChatBotNpc limits this to 0.25–4 only in the inspector; a value set here is not clamped.
        /// </summary>
        public float SpeakingRate = 1;

        public string ElevenLabsVoiceId;
        public ElevenlabsTts.VoiceSettings ElevenLabsVoiceSettings;
    }
}
