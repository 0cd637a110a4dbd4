namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Peso da cena 3D: o valor é quantas amostras o shader faz por pixel.</summary>
public enum SceneWeight { Light = 1, Medium = 2, Heavy = 4 }

/// <summary>Veredito da cena. Good/Usable, Fair e Bad são os nomes da tela para Stable, Attention e Unstable.</summary>
public enum SceneVerdict { Stable, Attention, Unstable, Good = Stable, Usable = Stable, Fair = Attention, Bad = Unstable }
