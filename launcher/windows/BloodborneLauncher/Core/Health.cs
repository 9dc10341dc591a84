using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace BloodborneLauncher.Core;

/// <summary>How a checked item stands.</summary>
public enum Health { Good, Warning, Bad }
