using Microsoft.Office.Tools.Excel;

namespace obdaVia
{
    /// <summary>
    /// The add-in class that Excel's add-in runtime loads. It is created with the runtime's
    /// ApplicationFactory and the Excel Application, and creates the Interpreter ribbon.
    /// </summary>
    public class melnovex
    {
        public Microsoft.Office.Interop.Excel.Application Application { get; private set; }
        public Interpreter Ribbon { get; private set; }

        public melnovex(ApplicationFactory factory, Microsoft.Office.Interop.Excel.Application application)
        {
            Globals.Factory = factory;
            Globals.melnovex = this;
            Application = application;
            Ribbon = new Interpreter();
        }
    }

    /// <summary>
    /// The factory and the add-in, as the add-in runtime's generated code holds them.
    /// </summary>
    internal static class Globals
    {
        internal static ApplicationFactory Factory;
        internal static melnovex melnovex;
    }
}
