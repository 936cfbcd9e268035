/*
 * Wraps the development environment's automation object and walks its command list, testing each
 * command's name for the text Execute without regard to case and ignoring any exception a command
 * raises. A null automation object makes the walk return at once.
 */
using EnvDTE;

namespace selreLor.DangerousQuery
{
    internal sealed class QueryExecutionInterceptor
    {
        private readonly DTE _dte;

        public QueryExecutionInterceptor(DTE dte)
        {
            _dte = dte;
        }

        public void FindExecuteCommand()
        {
            if (_dte == null)
                return;

            foreach (Command command in _dte.Commands)
            {
                try
                {
                    command.Name.IndexOf(
                        "Execute",
                        System.StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }
            }
        }
    }
}
