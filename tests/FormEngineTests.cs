/*
 * Drives formEngine through reflection: it reads private fields, raises clicks and calls the timer
 * handler directly. The EcrInterface shown writes each command it receives as one line to standard
 * output. Console output is redirected into a StringWriter, so each test compares the exact
 * command lines sent. Sale writes a request file at the fixed path, runs one tick and returns
 * everything captured so far.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using EntegreOlivettiEngine;
using Xunit;

// Runs under a display (xvfb-run) with stubs/sqlserver/tds_server.py serving the sales.
public class FormEngineTests
{
    const string RequestFile = "C:\\EntegreSQL\\YazarKasa\\EntSatis.ini";
    /// <summary>
    /// A tick sends these cashier login and mode-change lines before the receipt, so sale
    /// expectations start with them.
    /// </summary>
    const string Login = "TID_KASIYER_GIRIS CashierId=01 CashierPwd=4321\nTID_CHANGE_MODE CashierId=01 CashierPwd=4321 EcrMode=02\n";
    readonly formEngine form = new formEngine();
    /// <summary>
    /// A "\n" newline keeps the captured text equal to the expected strings on any platform.
    /// </summary>
    readonly StringWriter register = new StringWriter { NewLine = "\n" };

    public FormEngineTests()
    {
        // Console.SetOut is process-wide, so output written from anywhere during the test lands in
        // this writer.
        Console.SetOut(register);
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field fails with
    /// NullReferenceException.
    /// </summary>
    T Field<T>(string name) => (T)typeof(formEngine).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    /// <summary>
    /// OnClick is protected, and invoking it runs the Click handlers as a user click would.
    /// </summary>
    void Click(string control) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Control>(control), new object[] { EventArgs.Empty });

    string Sale(params string[] request)
    {
        File.WriteAllLines(RequestFile, request);
        // Reflection wraps anything thrown by the handler in TargetInvocationException.
        typeof(formEngine).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        return register.ToString();
    }

    [Fact]
    public void StartShowsTheWindowAndMakesTheRegisterOnTheConfiguredPort()
    {
        Assert.Equal("Entegre Olivetti Engine", form.Text);
        Assert.NotNull(Field<PictureBox>("pictureBox1").Image);
        Assert.Equal("MX 915 ECR Bağlan", Field<Button>("btnOpenSerialPort").Text);
        Assert.Equal("Kasiyer Girişi", Field<Button>("button1").Text);
        Assert.Equal("Satışları aktif et", Field<CheckBox>("cbSatis").Text);
        Assert.Equal("COM3", Field<PCPOSOKC.EcrInterface>("EI").Port);
    }

    [Fact]
    public void ConnectOpensThePortThenLinks()
    {
        Click("btnOpenSerialPort");
        Assert.True(Field<PCPOSOKC.EcrInterface>("EI").IsOpen);
        // Only the link command is sent, and it carries no members.
        Assert.Equal("TID_ECRD_LINK\n", register.ToString());
    }

    [Fact]
    public void CashierLoginSendsTheConfiguredCashier()
    {
        Click("button1");
        Assert.Equal(Login, register.ToString());
    }

    [Fact]
    public void SalesSwitchTurnsTheTimerOnAndOff()
    {
        var sales = Field<CheckBox>("cbSatis");
        sales.Checked = true;
        Assert.Equal(System.Drawing.Color.ForestGreen, sales.ForeColor);
        Assert.True(Field<Timer>("timer1").Enabled);
        sales.Checked = false;
        Assert.Equal(System.Drawing.Color.Black, sales.ForeColor);
        Assert.False(Field<Timer>("timer1").Enabled);
    }

    [Fact]
    public void SaleRequestSendsTheWholeReceiptAndRemovesTheRequest()
    {
        // The payment is the sum of Quantity × Amount: 2×5.00 + 1×19.50 + 0.5×30.00 = 44.50. "O=N"
        // gives PaymentType 01.
        Assert.Equal(Login +
            "TID_FIS_BASLAT DocumentType=00\n" +
            "TID_FISSTR_KAYDET ProcessType=01 UnitCode=01 ItemName=EKMEK Quantity=2 Amount=5.00 CollectionId=00 DepartmentId=01\n" +
            "TID_FISSTR_KAYDET ProcessType=01 UnitCode=01 ItemName=SÜT 1L Quantity=1 Amount=19.50 CollectionId=00 DepartmentId=01\n" +
            "TID_FISSTR_KAYDET ProcessType=01 UnitCode=02 ItemName=PEYNİR Quantity=0.5 Amount=30.00 CollectionId=00 DepartmentId=02\n" +
            "TID_ODEME_TIPI Amount=44.50 PaymentType=01 AcquirerId=11\n" +
            "TID_FIS_KAPAT\n", Sale("[SATIS]", "I=1001", "O=N"));
        Assert.False(File.Exists(RequestFile));
    }

    [Fact]
    public void OtherOrEmptyPaymentTypeSelectsTheSecondType()
    {
        Assert.EndsWith("TID_ODEME_TIPI Amount=97.00 PaymentType=02 AcquirerId=11\nTID_FIS_KAPAT\n", Sale("[SATIS]", "I=1002", "O="));
    }

    [Fact]
    public void SaleWithNoRowsOpensAndClosesAnEmptyReceiptWithNoEarlierTotal()
    {
        Sale("[SATIS]", "I=1001", "O=N");
        // Clearing the capture isolates the second sale; its payment of 0 shows that the first
        // sale's 44.50 is not carried over.
        register.GetStringBuilder().Clear();
        Assert.Equal(Login + "TID_FIS_BASLAT DocumentType=00\nTID_ODEME_TIPI Amount=0 PaymentType=01 AcquirerId=11\nTID_FIS_KAPAT\n", Sale("[SATIS]", "I=9999", "O=N"));
    }

    [Fact]
    public void ShortRequestThrowsAndStaysInPlace()
    {
        // A request with no O= line fails inside the tick before the file is removed. The test
        // deletes the file itself so later tests start without it.
        Assert.IsType<IndexOutOfRangeException>(Assert.Throws<TargetInvocationException>(() => Sale("[SATIS]", "I=1001")).InnerException);
        Assert.True(File.Exists(RequestFile));
        File.Delete(RequestFile);
    }
}
