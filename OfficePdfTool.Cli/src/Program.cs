/*
 * The process exit code is Run's result, using the console output and error streams.
 */
using OfficePdfTool.Cli;

return CliApplication.Run(args, Console.Out, Console.Error);
