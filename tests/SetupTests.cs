using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    private static readonly Type SetupType = Type.GetType("Setup, Setup", true);

    // The form as Main makes it: Setup's constructor is private.
    private static Form NewSetup()
    {
        Form form = (Form)Activator.CreateInstance(SetupType, true);
        form.Show();
        Application.DoEvents();
        return form;
    }

    private static T Field<T>(Form form, string name)
    {
        return (T)SetupType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void CancelClosesTheWindow()
    {
        Form form = NewSetup();
        Button close = Field<Button>(form, "close");
        Assert.Equal("Huỷ", close.Text);
        close.PerformClick();
        Application.DoEvents();
        Assert.True(form.IsDisposed);
    }
}
