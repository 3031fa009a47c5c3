/*
 * Wraps a single DryRun flag as the agent worker's immutable options record.
 */
using ControlPc.Agent.Config;
using Microsoft.Extensions.Hosting;

namespace ControlPc.Agent.Core;

public sealed record AgentWorkerOptions(bool DryRun);
