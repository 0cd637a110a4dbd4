/*
 * Holds a fixed table of eight regions, each with a Portuguese display name and a regional EC2 API
 * hostname.
 */
using System.Net.Sockets;

namespace ObvoTor.SuperPack.Core.Network;

public static class GameRegions
{
    /// <summary>
    /// The entries are shown in this order. Endpoint is a bare hostname, with no scheme or port.
    /// </summary>
    public static readonly (string Name, string Endpoint)[] All = new[]
    {
        ("Brasil — São Paulo",     "ec2.sa-east-1.amazonaws.com"),
        ("EUA — Virgínia (leste)", "ec2.us-east-1.amazonaws.com"),
        ("EUA — Ohio",             "ec2.us-east-2.amazonaws.com"),
        ("EUA — Califórnia",       "ec2.us-west-1.amazonaws.com"),
        ("EUA — Oregon (oeste)",   "ec2.us-west-2.amazonaws.com"),
        ("Europa — Frankfurt",     "ec2.eu-central-1.amazonaws.com"),
        ("Europa — Londres",       "ec2.eu-west-2.amazonaws.com"),
        ("Ásia — Tóquio",          "ec2.ap-northeast-1.amazonaws.com"),
    };
}
