/*
 * Pairs a registration success flag with an error code string.
 */
namespace TalneVel;

public readonly record struct RegistrationResult(bool Success, string ErrorCode);
