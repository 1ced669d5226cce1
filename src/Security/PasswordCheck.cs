/*
 * Four possible outcomes of a password check, including Locked and NotSet.
 */
namespace SyriNia.Host.Security;

internal enum PasswordCheck { Ok, Wrong, Locked, NotSet }
