/*
 * Declares a record holding whether a path is eligible for cleaning review, along with its size in
 * bytes and a reason.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ValsaNex.Models;

namespace ValsaNex.Services;

public sealed record CleaningEligibilityResult(bool EligibleForReview, string Path, long Bytes, string Reason);
