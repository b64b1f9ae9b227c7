/*
 * Records one client file's source, path, SHA-256 hash and byte size.
 */
using System.Net.Http;
using System.Security.Cryptography;
using SelveRo.Models;

namespace SelveRo.Services;

public sealed record ClientFile(string Source, string Path, string Sha256, long Size);
