/*
 * Carries a status value returned for a registration.
 */
namespace LormeTra {
 public sealed class RegistrationAck {public int status{get;set;}}
}
