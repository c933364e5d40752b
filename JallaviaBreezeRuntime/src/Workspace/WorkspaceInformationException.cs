/*
 * Signals that no workspace location or properties file could be found.
 */
namespace Jallavia.Breeze.Runtime.Workspace;

public class WorkspaceInformationException(string message = "No workspace found. Please start Breeze Desktop and then try again") : Exception(message);
