using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriNia.Host.Update;

internal enum UpdateCheckResult { Found, UpToDate, Failed }
