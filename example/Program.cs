// The host's part: starts the cloud stand-in, builds the scene, holds the talk button for the length of the
// WAV file given, runs until the NPC has spoken, and prints what happened.
using System;
using System.IO;
using ChatGptNpc;
using UnityEngine;

Environment.SetEnvironmentVariable("STANDIN_API_URL", await CloudStandIn.Start());
Environment.SetEnvironmentVariable("STANDIN_MICROPHONE", Path.GetFullPath(args[0]));
var scene = new NpcScene<ChatBotNpc>();

scene.npc.StartRecording();
var wav = File.ReadAllBytes(args[0]);
Player.Run(() => false, (wav.Length - 44) / (double)BitConverter.ToInt32(wav, 28));
scene.npc.StopRecording();
var clips = scene.Speak();

Console.WriteLine("The NPC heard: " + scene.heard.text);
Console.WriteLine("It answered: " + scene.answer.text.Trim());
for (var i = 0; i < clips.Count; i++)
{
    ElevenlabsStt.SavWav.Save($"clip{i + 1}", clips[i]);
    Console.WriteLine($"It spoke clip {i + 1}, {clips[i].length:0.0} s: {Path.Combine(Application.persistentDataPath, $"clip{i + 1}.wav")}");
}
Console.WriteLine("The fire " + (scene.flames.isPlaying ? "burns." : "is out."));
Console.WriteLine("The decal " + (scene.decal ? "exists." : "is gone."));
