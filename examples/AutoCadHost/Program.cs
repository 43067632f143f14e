// AutoCadHost: does AutoCAD's part for the Setwise plug-in, with the stand-ins of stubs/AutoCAD, and no more.
// It opens one drawing (a stand-in document), loads the plug-in as AutoCAD does (the class its
// ExtensionApplication attribute names, then Initialize), and runs the command SWALIGN (Align: no window)
// with the picks a user would make, answered from the editor's queue.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadHost
{
    internal static class Program
    {
        private static int Main()
        {
            // The full AutoCAD: its main window, and acmgd loaded (the plug-in tells it from the Core Console by that).
            AcApp.MainWindow = new Autodesk.AutoCAD.Windows.Window(new IntPtr(1));
            Console.WriteLine("Host: " + typeof(Application).Assembly.GetName().Name + " loaded");

            // A drawing with a reference line along X and a shorter line 5 units above it.
            var db = new Database(true, true);
            ObjectId reference, other;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                reference = Add(tr, space, new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
                other = Add(tr, space, new Line(new Point3d(10, 5, 0), new Point3d(40, 5, 0)));
                tr.Commit();
            }
            var doc = new Document(db, "A-101.dwg", true, false);
            AcApp.DocumentManager.Add(doc);
            AcApp.DocumentManager.MdiActiveDocument = doc;

            // NETLOAD: the class the ExtensionApplication attribute names is made and initialized.
            Assembly plugin = typeof(ZalveRix.AutoCad.App).Assembly;
            var app = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
            app.Initialize();

            // SWALIGN: pick the reference line, click the other line, then Done.
            doc.Editor.Answers.Enqueue(new PromptNestedEntityResult(PromptStatus.OK, reference, new Point3d(50, 0, 0), Matrix3d.Identity, new ObjectId[0]));
            doc.Editor.Answers.Enqueue(new PromptEntityResult(PromptStatus.OK, other, new Point3d(20, 5, 0)));
            doc.Editor.Answers.Enqueue(new PromptResult(PromptStatus.Keyword, "Done"));
            MethodInfo command = plugin.GetCustomAttributes<CommandClassAttribute>().SelectMany(c => c.Type.GetMethods())
                .First(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => a.GlobalName == "SWALIGN"));
            Console.WriteLine("Command: SWALIGN");
            command.Invoke(null, null);

            foreach (string line in doc.Editor.Messages) Console.WriteLine(line.Trim('\n'));
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var line = (Line)tr.GetObject(other, OpenMode.ForRead);
                Console.WriteLine("The other line now runs from (" + line.StartPoint.X + ", " + line.StartPoint.Y + ") to ("
                    + line.EndPoint.X + ", " + line.EndPoint.Y + ").");
            }
            app.Terminate();
            return 0;
        }

        private static ObjectId Add(Transaction tr, BlockTableRecord space, Entity entity)
        {
            ObjectId id = space.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return id;
        }
    }
}
