/*
 * Immutable snapshot the updater reports: file counts, a message, overall fraction, current file
 * name with its bytes and size, and a bytes-per-second rate.
 */
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Net.NetworkInformation;
using MiniLauncher.Helper;

namespace TalneVel;

public readonly record struct UpdateProgress(
    int Current,
    int Total,
    string Message,
    double Fraction,
    string FileName,
    long FileBytes = 0,
    long FileSize = 0,
    double BytesPerSecond = 0);
