// Stand-in for the cloud services the project calls: OpenAI chat completions (streams the question back as
// the answer), ElevenLabs speech-to-text (pocketsphinx_continuous) and text-to-speech (espeak-ng), and
// Google text-to-speech (espeak-ng). An ASP.NET minimal API on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class CloudStandIn
{
    public static async Task Main()
    {
        Console.WriteLine(await Start());
        await Task.Delay(-1);
    }

    /// <summary>Starts the stand-in on a free port of 127.0.0.1 and returns its base URL.</summary>
    public static async Task<string> Start()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add("http://127.0.0.1:0");

        app.MapPost("/v1/chat/completions", async (HttpContext http) =>
        {
            // Any non-empty Bearer token passes, while OpenAI rejects a key it does not know with
            // 401.
            if (http.Request.Headers.Authorization.ToString().Split(' ') is not ["Bearer", { Length: > 0 }])
                return Results.Unauthorized();
            var body = await Body(http);
            var question = (string)body["messages"].Last(message => (string)message["role"] == "user")["content"];
            http.Response.ContentType = "text/event-stream";
            foreach (Match word in Regex.Matches(question, @"\s*\S+"))
            {
                var chunk = new JObject { ["choices"] = new JArray(new JObject { ["delta"] = new JObject { ["content"] = word.Value } }) };
                await http.Response.WriteAsync("data: " + chunk.ToString(Formatting.None) + "\n\n");
                await http.Response.Body.FlushAsync();
                await Task.Delay(50);
            }
            await http.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });

        app.MapPost("/v1/speech-to-text", async (HttpContext http) =>
        {
            if (string.IsNullOrEmpty(http.Request.Headers["xi-api-key"]))
                return Results.Unauthorized();
            var form = await http.Request.ReadFormAsync();
            using var upload = new MemoryStream();
            await form.Files["file"].CopyToAsync(upload);
            var wav = upload.ToArray();
            var file = Path.GetTempFileName() + ".wav";
            // The sent buffer may run past the sizes in its RIFF header.
            await File.WriteAllBytesAsync(file, wav[..Math.Min(wav.Length, BitConverter.ToInt32(wav, 4) + 8)]);
            var text = await Run("pocketsphinx_continuous", null, "-infile", file, "-samprate", BitConverter.ToInt32(wav, 24).ToString(), "-nfft", "2048");
            File.Delete(file);
            return Results.Json(new { text = text.Trim() });
        });

        // The voiceId, voice settings and output format are ignored: the voice is always
        // espeak-ng's default and the answer is always raw PCM, while ElevenLabs speaks with the
        // chosen voice.
        app.MapPost("/v1/text-to-speech/{voiceId}", async (HttpContext http) =>
        {
            if (string.IsNullOrEmpty(http.Request.Headers["xi-api-key"]))
                return Results.Unauthorized();
            var body = await Body(http);
            var wav = await Speak((string)body["text"]);
            // espeak-ng speaks 16-bit mono at 22050 Hz: pcm_22050 is its data after the 44-byte header.
            return Results.Bytes(wav[44..], "audio/pcm");
        });

        app.MapPost("/v1/text:synthesize", async (HttpContext http) =>
        {
            // Any non-empty key passes, while Google also rejects a key it does not know.
            if (string.IsNullOrEmpty(http.Request.Query["key"]))
                return Results.StatusCode(403);
            var body = await Body(http);
            var ssml = (string)body.SelectToken("input.ssml");
            var language = (string)body.SelectToken("voice.languageCode");
            // Google takes 1.0 when audioConfig.speakingRate is left out, but a request without it
            // fails here, and audioEncoding is ignored, so the audio is always a WAV file.
            var options = new List<string> { "-s", ((int)(175 * (double)body.SelectToken("audioConfig.speakingRate"))).ToString() };
            if (!string.IsNullOrEmpty(language))
                options.AddRange(new[] { "-v", language.ToLowerInvariant() });
            if (ssml != null)
                options.Add("-m");
            var wav = await Speak(ssml ?? (string)body.SelectToken("input.text"), options.ToArray());
            return Results.Json(new { audioContent = Convert.ToBase64String(wav) });
        });

        await app.StartAsync();
        return app.Urls.First();
    }

    public static async Task<JObject> Body(HttpContext http) => JObject.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync());

    /// <summary>espeak-ng reads the text from standard input and writes a WAV file.</summary>
    static async Task<byte[]> Speak(string text, params string[] options)
    {
        var file = Path.GetTempFileName() + ".wav";
        await Run("espeak-ng", text, options.Concat(new[] { "-w", file }).ToArray());
        var wav = await File.ReadAllBytesAsync(file);
        File.Delete(file);
        return wav;
    }

    static async Task<string> Run(string program, string input, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync();
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException(program + ": " + await errors);
    }
}
