/*
 * Turns a workspace file into sections by calling the section parser until it returns null.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class WorkspaceParser : IWorkspaceParser
    {
        public List<WorkspaceSection> WorkspaceSections { get; set; }

        /// <summary>
        /// Throws when the file has no sections at all; WorkspaceSections stays null until Parse
        /// runs.
        /// </summary>
        public void Parse(IWorkspaceFileReader fileReader)
        {
            WorkspaceSections = new List<WorkspaceSection>();

            WorkspaceSectionParser wsp = new WorkspaceSectionParser();

            WorkspaceSection newWorkspaceSection = wsp.Parse(fileReader);

            if(newWorkspaceSection == null)
            {
                throw new WorkspaceFileException(fileReader.LineNumber, "No workspace sections found.");
            }
            
            while(newWorkspaceSection != null)
            {
                WorkspaceSections.Add(newWorkspaceSection);
                newWorkspaceSection = wsp.Parse(fileReader);
            }
        }
    }
}
