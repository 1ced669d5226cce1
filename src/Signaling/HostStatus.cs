/*
 * Three connection states, in order: connecting, online and offline.
 */
namespace SyriNia.Host.Signaling;

internal enum HostStatus { Connecting, Online, Offline }
