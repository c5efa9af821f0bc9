using System;
using System.IO;
using UnityEngine;
using Xunit;

public class SceneTests : StandInTest
{
    [Fact]
    public void WavHasItsHeaderAndTrimsSilence()
    {
        var clip = AudioClip.Create("clip", 6, 1, 8000, false);
        clip.SetData(new[] { 0f, 0.5f, -0.5f, 0f, 0.25f, 0f }, 0);

        var wav = ElevenlabsStt.SavWav.GetWav(clip, out var length, trim: true);

        // Trimming drops the zero sample at each end, so length counts 44 header bytes plus four
        // 16-bit samples (52), while the returned buffer still holds all six (56).
        Assert.Equal((44u + 4 * 2, 44 + 6 * 2), (length, wav.Length));
        Assert.Equal((length - 8, 8000, 8, 16383), (BitConverter.ToUInt32(wav, 4), BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 40), BitConverter.ToInt16(wav, 44)));
        ElevenlabsStt.SavWav.Save("tests/clip", clip);
        Assert.Equal(44 + 6 * 2, new FileInfo(Path.Combine(Application.persistentDataPath, "tests/clip.wav")).Length);
    }

    [Fact]
    public void ParticlesHittingAFirePutItOut()
    {
        Assert.True(new GameObject().AddComponent<ParticleSystem>().isPlaying);
        Assert.False(scene.flames.isPlaying);
    }

    [Fact]
    public void DecalRemovesItselfAfterItsLifeTime()
    {
        Assert.False(Player.Run(() => !scene.decal, 0.5));
        Assert.True(Player.Run(() => !scene.decal, 2));
    }
}
