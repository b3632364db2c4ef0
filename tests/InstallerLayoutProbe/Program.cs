using System;
using System.Reflection;
using System.Windows.Forms;

// Shows the wizard (SetupForm of the PelvaVio.exe named by the first argument) at its minimum size
// and prints each docked part of the window, then the terms checkbox scrolled into view on the
// terms page, as "Name Top Bottom" in the window's client coordinates.
var installer = Assembly.LoadFrom(args[0]);
var options = installer.GetType("PelvaVio.InstallerOptions", true).GetMethod("Parse").Invoke(null, [Array.Empty<string>()]);
var form = (Form)Activator.CreateInstance(installer.GetType("PelvaVio.SetupForm", true), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [options], null);
form.Size = form.MinimumSize;
form.Show();
foreach (Control part in form.Controls)
{
    Console.WriteLine($"{part.Dock} {part.Top} {part.Bottom}");
}

form.GetType().GetMethod("ShowPage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, [1]);
var terms = (Control)form.GetType().GetField("_termsCheckBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
((ScrollableControl)terms.Parent).ScrollControlIntoView(terms);
Application.DoEvents();
int top = 0;
for (Control control = terms; control != form; control = control.Parent)
{
    top += control.Top;
}
Console.WriteLine($"Terms {top} {top + terms.Height}");
