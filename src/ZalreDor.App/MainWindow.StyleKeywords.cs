/*
 * Holds the keyword lists for this part of MainWindow: one static, read-only, all-lowercase array
 * for each music style group, plus one for instrumental tracks.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Core;
using ZalreDor.Decks;
using ZalreDor.Devices;
using ZalreDor.Intelligence;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Remix;
using ZalreDor.Stems;
using ZalreDor.Visuals;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    private static readonly string[] ElectronicStyleKeywords = ["electro", "electronic", "edm", "house", "techno", "dance", "trance", "club", "synth", "dubstep", "hardstyle"];
    private static readonly string[] GuitarStyleKeywords = ["rock", "metal", "punk", "indie", "alternative", "country", "blues", "guitar", "gitarren"];
    /// <summary>
    /// Decade strings 60s to 90s sit here, while the year strings 2020 to 2026 sit in the modern
    /// list.
    /// </summary>
    private static readonly string[] ClassicStyleKeywords = ["oldies", "classic", "klassik", "schlager", "soul", "funk", "disco", "rock'n'roll", "rockabilly", "60s", "70s", "80s", "90s"];
    /// <summary>
    /// Shares edm, house and electro with the electronic list, so these terms do not belong to one
    /// group alone.
    /// </summary>
    private static readonly string[] ModernStyleKeywords = ["modern", "current", "charts", "pop", "edm", "house", "hip hop", "hiphop", "rap", "trap", "electro", "2020", "2021", "2022", "2023", "2024", "2025", "2026"];
    /// <summary>
    /// Mixes single words with phrases such as no vocals.
    /// </summary>
    private static readonly string[] InstrumentalKeywords = ["instrumental", "karaoke", "backing", "ohne gesang", "no vocals"];
}
