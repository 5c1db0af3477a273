/*
 * Exposes the list of sections that a workspace parse produced, which Model consumes.
 */
using System.Collections.Generic;

namespace UserLib
{
    public interface IWorkspaceParser
    {
        List<WorkspaceSection> WorkspaceSections { get; set; }
    }
}
