namespace GarmeNix.Modules.NewMachine
{
    /// <summary>
    /// Opens the new-machine window modally; Run returns only after the user closes it.
    /// </summary>
    public static class NewMachineEntry
    {
        public static void Run()
        {
            using (var form = new NewMachineForm())
            {
                form.ShowDialog();
            }
        }
    }
}
