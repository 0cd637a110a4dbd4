/*
 * Possible outcomes of one standalone run, including no file, game running and dry run.
 */
namespace ObvoTor.SuperPack.Core.Technician;

public enum StandaloneOutcome { Applied, AlreadyOk, NoFile, GameRunning, Error, DryRun }
