/*
 * Rates a connection from speed-test figures. BufferbloatGrade turns the extra latency under load
 * into a letter, and Activities checks five uses twice: once with idle latency and jitter, and
 * once with the worse of the download-load and upload-load values. A missing loaded value counts
 * as the idle value.
 */
using System;
using System.Collections.Generic;

namespace ObvoTor.SuperPack.Core.Network;

public static class ConnectionRating
{
    public static string BufferbloatGrade(double idleMs, double? downLoadedMs, double? upLoadedMs)
    {
        // Uses the worst loaded latency minus idle latency, so a missing side adds nothing. For
        // example, idle 20, down 75 and up null gives 55, which is a "B".
        var added = Math.Max(downLoadedMs ?? idleMs, upLoadedMs ?? idleMs) - idleMs;
        if (added < 0) added = 0;
        if (added < 5) return "A+";
        if (added < 30) return "A";
        if (added < 60) return "B";
        if (added < 200) return "C";
        if (added < 400) return "D";
        return "F";
    }

    public static List<ActivityRating> Activities(SpeedTestResult r)
    {
        static bool Game(double lat, double jit) => lat <= 60 && jit <= 20;
        var latIdle = r.IdleLatencyMs;
        var jitIdle = r.IdleJitterMs;
        // The worse of the two loaded readings, so a spike in either direction fails the check.
        var latL = Math.Max(r.DownLatencyMs ?? latIdle, r.UpLatencyMs ?? latIdle);
        var jitL = Math.Max(r.DownJitterMs ?? jitIdle, r.UpJitterMs ?? jitIdle);
        var down = r.DownloadMbps;
        var up = r.UploadMbps;

        bool Web(double lat) => down >= 2 && lat <= 300;
        bool Audio(double lat, double jit) => lat <= 150 && jit <= 40 && up >= 0.5;
        bool Video4K() => down >= 25;
        bool Conf(double lat, double jit) => down >= 4 && up >= 3 && lat <= 150 && jit <= 50;

        // 4K under load ignores jitter but also requires loaded latency of at most 300 ms.
        return new List<ActivityRating>
        {
            new("Navegação na web", Web(latIdle), Web(latL)),
            new("Chamadas de áudio", Audio(latIdle, jitIdle), Audio(latL, jitL)),
            new("Streaming de vídeo 4K", Video4K(), Video4K() && latL <= 300),
            new("Videoconferência", Conf(latIdle, jitIdle), Conf(latL, jitL)),
            new("Jogos de baixa latência", Game(latIdle, jitIdle), Game(latL, jitL)),
        };
    }
}
