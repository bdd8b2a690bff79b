// Stand-in for the register maker's PCPOSOKC driver library and the MX 915 device behind it:
// it keeps the port it was opened on and writes each command it receives to standard output,
// one line a command, the tag and each member that was set.
using System;

namespace PCPOSOKC
{
    public enum Tags { TID_ECRD_LINK, TID_KASIYER_GIRIS, TID_CHANGE_MODE, TID_FIS_BASLAT, TID_FISSTR_KAYDET, TID_ODEME_TIPI, TID_FIS_KAPAT }

    public class Members
    {
        public string DocumentType, ProcessType, UnitCode, ItemName, Quantity, Amount, CollectionId, DepartmentId,
            PaymentType, AcquirerId, CashierId, CashierPwd, EcrMode;
    }

    public class EcrInterface
    {
        public string Port { get; private set; }
        public bool IsOpen { get; private set; }

        public EcrInterface(string name, string port)
        {
            Port = port;
        }

        public void SetDeviceInfo(string brand, string model, string serial)
        {
        }

        public void SerialPortOpen(string port)
        {
            Port = port;
            IsOpen = true;
        }

        public void SendCmd2ECR(Tags tag, Members request, ref Members response)
        {
            string line = tag.ToString();
            foreach (var member in typeof(Members).GetFields())
            {
                object value = member.GetValue(request);
                if (value != null)
                    line += " " + member.Name + "=" + value;
            }
            Console.WriteLine(line);
        }
    }
}
