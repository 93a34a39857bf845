/*
 * Carries a Google sign-in outcome: login response, cancellation flag and optional error key.
 */
using PrivaVio.Core.DTOs;
namespace PrivaVio.MAUI.Services;
public sealed record GoogleSignInResult(LoginResponse? Response, bool Cancelled, string? ErrorKey = null);
