/*
 * Contract for virtual serial port pairs: initialise, create or remove pairs by number or name,
 * remove all, and look up a port's process or partner.
 */
namespace CatWPF.VSP
{
    public interface IVirtualSerialPortAPI
    {
        bool Init();
        bool CreatePair(int port_num1, int port_num2);
        bool CreatePair(string port1name, string port2name);
        bool RemovePair(int port_num1, int port_num2);
        bool RemovePair(string port1name, string port2name);
        bool RemoveAll();
        string GetProcess(string comPortName);
        string GetPairName(string port_name);
    }
}
