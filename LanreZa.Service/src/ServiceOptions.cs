/*
 * Holds startup flags for the service: Dev, plus optional DemoStatus and TrialExpired.
 */
namespace LanreZa.Service;

public sealed record ServiceOptions(bool Dev, bool DemoStatus = false, bool TrialExpired = false);
