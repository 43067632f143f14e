using ZalveRix.Core.NumberSheets;
using ZalveRix.Core.PageSetup;
using ZalveRix.Core.SheetSet;

namespace ZalveRix.Ui.Hosting;

/// <summary>What Number Sheets asks of AutoCAD: read a drawing, run the plan, and whether a file is open.</summary>
public interface INumberSheetsHost
{
    SheetFileState Inspect(string path, NumberSet set);
    NumberRunResult Apply(NumberPlan plan, bool skipProblems);
    bool IsOpenInCad(string path);
}

/// <summary>What Batch Page Setup asks of AutoCAD.</summary>
public interface IBatchPageSetupHost
{
    PageSetupFileState InspectCurrent();
    PageSetupFileState Inspect(string path);
    DrawingSetupRead ReadSetupsFrom(string path);
    PageSetupRunResult Apply(PageSetupPlan plan, bool skipProblems);
    bool IsOpenInCad(string path);
}

/// <summary>What Make the Sheet Set asks of AutoCAD.</summary>
public interface ISheetSetHost
{
    TemplateRead ReadTemplate(string path);
    SheetSetResult Make(SheetSetJob job, SheetSetPlan plan);
    bool IsOpenInCad(string path);
}
