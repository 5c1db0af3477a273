/*
 * Turns each component of the convenience functions section into a named equation. The first line
 * holds "name = expression", any further lines continue the expression, and the text is parsed to
 * postfix and built into an equation tree. Alongside the definitions it gathers the symbols those
 * equations refer to, merged by name across all definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UserLib
{
    public class ConvenienceFunctionsCreator
    {
        public List<Symbol> Definitions { get; set; }
        public List<Symbol> UsedSymbols;
        public ConvenienceFunctionsCreator(WorkspaceSection convenienceFunctionsSection)
        {
            Definitions = new List<Symbol>();
            UsedSymbols = new List<Symbol>();
            foreach (SectionComponent comp in convenienceFunctionsSection.SectionComponents)
            {
                string [] toks = comp.ComponentLines.First().Content.Split('=');
                string name = toks[0].Trim();
                // A name defined twice throws, reporting the line of the second definition.
                if (Definitions.Find(x => x.Name == name) != null)
                {
                    throw new WorkspaceFileException(comp.ComponentLines.First().LineNumber, "Duplicate definition");
                }

                List<string> equationList = new List<string>();
                equationList.Add(toks[1].Trim());
                for (int i = 1; i < comp.ComponentLines.Count(); i++)
                {
                    equationList.Add(comp.ComponentLines[i].Content);
                }
                var lineNumber = comp.ComponentLines.First().LineNumber;
                var parseResult = EquationCreator.CreateEquation(
                    EquationParser.ParseEquation(equationList, lineNumber, 0));
                Definitions.Add(new Symbol { Name = name, Equation = parseResult.Item1 });
                // The first Symbol seen for a name stays in UsedSymbols, and later occurrences of
                // that name append their line numbers to it.
                foreach (Symbol sym  in parseResult.Item2)
                {
                    Symbol usedSymbol = UsedSymbols.Find(x => x.Name == sym.Name);
                    if (usedSymbol != null)
                    {
                        foreach (int line in sym.Lines)
                        {
                            usedSymbol.Lines.Add(line);
                            sym.Equation = usedSymbol;
                        } 
               
                    }
                    else
                        UsedSymbols.Add(sym);
                }
            }
        }
    }
}
