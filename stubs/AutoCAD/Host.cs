// Stand-in for AutoCAD: the host. mono acad.exe <plug-in dll> <COMMAND> <drawing> [<drawing>...]
// opens the drawings (the first is the active one), loads the plug-in as NETLOAD does, runs the
// command, then saves each open drawing back to its file.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD
{
    internal static class Host
    {
        [STAThread]
        private static void Main(string[] args)
        {
            DocumentCollection documents = Application.DocumentManager;
            Document active = args.Skip(2).Select(documents.Open).ToList().First();
            documents.MdiActiveDocument = active;

            MethodInfo command = Assembly.LoadFrom(args[0]).GetTypes()
                .SelectMany(type => type.GetMethods())
                .Single(method => string.Equals(method.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName,
                    args[1], StringComparison.OrdinalIgnoreCase));
            command.Invoke(Activator.CreateInstance(command.DeclaringType), null);

            foreach (Document document in documents)
            {
                document.Database.SaveAs(document.Name, DwgVersion.AC1027);
            }
        }
    }
}
