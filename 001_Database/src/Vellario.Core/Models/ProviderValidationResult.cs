/*
 * Outcome of ValidateAsync: a valid flag plus a message.
 */
namespace Vellario.Core.Models;

public sealed record ProviderValidationResult(bool IsValid, string Message);
