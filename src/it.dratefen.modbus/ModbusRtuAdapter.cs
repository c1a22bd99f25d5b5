/*
 * Reads and writes holding registers on one Modbus RTU slave over a serial port. The constructor
 * and properties store serial and Modbus settings in fields. Open builds a SerialPort from those
 * fields, opens it, wraps it in an RTU master and copies retries and timeouts into the master's
 * transport. It sets the adapter as connected only if every one of those steps succeeds. Read and
 * Write need that connection, while Registers, WriteRegisters and ReadID call Open themselves when
 * it is missing and then go through the same master.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using Modbus.Device;

using it.dratefen.log;
using it.dratefen.types;


namespace it.dratefen.modbus
{
    public class ModbusRtu : IModbusAdapter
    {
        private byte slave = 1;
        private int rate = 115200;
        private int bits = 8;
        private int retries = RETRY;
        private StopBits stop = StopBits.One;
        private int timeout = TIMEOUT;
        private bool debug = true;

        public int Retry {
            get { return retries; }
            set { retries = value; }
        }

        public int Rate {
            get { return rate; }
            set { rate = value; }
        }

        public string Com {
            get { return com; }
            set { com = value; }
        }

        public short Slave {
            get { return slave; }
            // The short is narrowed to a byte, so values above 255 wrap; for example, 300 becomes
            // 44.
            set { slave = (byte)value; }
        }

        public bool Debug {
            get { return debug; }
            set { debug = value; }
        }

        private const int RETRY = 5;
        private const int TIMEOUT = 500;
        private const int DISCOVERTIMEOUT = 500;

        private bool connected;
        private string com;
        private Parity parity;

        private IModbusSerialMaster master;
        private SerialPort port;

        public static string[] Ports { get { return SerialPort.GetPortNames(); }}
        public int Timeout {
            set {
                timeout = value;
                // Port and master are both set only after a successful Open. Otherwise the value
                // is just stored, and the next Port() or SetTimeout call uses it.
                if(port != null && master != null)
                    SetTimeout(value);
            }
        }

        /// <summary>
        /// The constructor always assigns rate, so an instance built here starts at 38400 unless
        /// told otherwise, not at the field's 115200.
        /// </summary>
        public ModbusRtu(string com = null, int rate = 38400, int bits = 8, Parity parity = System.IO.Ports.Parity.None, StopBits stop = System.IO.Ports.StopBits.One, byte slave = 1)
        {		    			    			
            this.com = com;            
            this.rate = rate;
            this.bits = bits;
            this.parity = parity;
            this.stop = stop;
            this.slave = slave;
        }

        SerialPort Port()
        {
            // Each call returns a new, unopened port built from the current field values, with DTR
            // and RTS raised.
            return new SerialPort(com){ BaudRate = rate, DataBits = bits, Parity = parity, StopBits = stop, ReadTimeout = timeout, WriteTimeout = timeout, DtrEnable = true, RtsEnable = true };
        }

        public void Open()
        {
            Open(null);
        }

        /// <summary>
        /// The port is probed by opening and closing it, and any exception counts as unavailable. A
        /// non-null argument also becomes the stored port name used by later opens.
        /// </summary>
        public bool Available(string com = null) {
            this.com = com == null ? this.com : com;
            try
            {                
                port = Port();
                port.Open();
                port.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Open(string com = null)
        {		    
            // Closing first releases any earlier port before another SerialPort, possibly for the
            // same name, is created.
            Close();

            this.com = com ?? this.com;
            port = Port();

            try
            {            
                port.Open();
                master = ModbusSerialMaster.CreateRtu(port);
                master.Transport.Retries = retries;
                master.Transport.ReadTimeout = timeout;
                master.Transport.WriteTimeout = timeout;

                connected = true;
            }
            catch
            {
                // On failure the port is dropped and the adapter reports not connected, but master
                // keeps whatever it held before.
                port = null;
                connected = false;
            }
        }

        public void Close()
        {
            if(port != null)
            {
                try
                {
                    port.Close();                                        
                }
                catch(Exception e)
                {
                    Logs.Error(e.Message);
                }
                finally
                {
                    port = null;
                }
                
                connected = false;
                // Open starts with Close, so reopening an already open port waits these 100 ms
                // before the new port is opened.
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Pushes one timeout to both the port and the master transport. It also reapplies the
        /// stored retries, since callers may have changed Retry since Open.
        /// </summary>
        void SetTimeout(int timeout)
        {
            if(port != null)
            {
                port.ReadTimeout = timeout;
                port.WriteTimeout = timeout;
            }

            if(master != null)
            {
                master.Transport.ReadTimeout = timeout;
                master.Transport.WriteTimeout = timeout;
                master.Transport.Retries = retries;
            }
        }

        public Dictionary<ushort, Register> Read(ushort address, ushort len)
        {
            SetTimeout(timeout);

            Dictionary<ushort, Register> result = new Dictionary<ushort,Register>();
            
            // The second number is the address in the 4xxxx holding-register numbering; for
            // example, address 5 is logged as 5(40005).
            if(debug) Logs.Debug("READING MODBUS ADDRESS {0}({1}) LEN {2}", address, address + 40000, len);            
            
            if(connected)
            {
                try
                {                    
                    var data = master.ReadHoldingRegisters(slave, address, len);                	
                	
                	for(int i = 0; i < data.Length; i++)
					{
						if(debug) Logs.Debug("RESULT MODBUS ADDRESS {0}({1}): {2} ({3}H HEX)", address + i, address + i + 40000, data[i], (data[i].ToString("x")).ToUpper());
						// Keys are absolute addresses. Reading address 10 with len 3 fills keys
						// 10, 11 and 12.
						result.Add((ushort)(address + i), new Register () { Value = data[i], Address = (ushort)(address + i) });                        
					}
                }
                catch(Exception e) 
                {
                    Logs.Error("UNMANAGED ERROR {0}", e.Message);
                    // Only the message is carried over, so callers see a plain Exception whatever
                    // failed.
                    throw new Exception(e.Message);
                }
            }
            else 
            {
                Logs.Error("CONNECTION IS NOT OPENED FOR READ");
                throw new Exception("CONNECTION IS NOT OPENED FOR READ");            
            }
            
            return result;
        }
         
        public void Write(ushort address, ushort[] data)
        {
            SetTimeout(timeout);

            if(connected)
            {
                // One value uses the single-register write, more use the multiple-register write,
                // and an empty array sends nothing.
                if(data.Length == 1) {
                    if(debug) Logs.Debug("WRITE SINGLE REGISTER ADDRESS {0} ({1}): {2}", address, address + 40000, data[0]);
                    master.WriteSingleRegister(slave, address, data[0]);
                }
                else if(data.Length > 1) {
                    if(debug) Logs.Debug("WRITE MULTIPLE REGISTERS FROM ADDRESS {0} ({1}): {2}", address, address + 40000, string.Join(",", data));
                    master.WriteMultipleRegisters(slave, address, data);  
                }
            }
            else throw new Exception("CONNECTION IS NOT OPENED FOR WRITE");
        }

        public ushort ReadID(ushort address)
        {
            if(!connected) Open();
            // The discovery timeout replaces the stored one only until the next Read, Write or
            // SetTimeout call reapplies the stored timeout.
            SetTimeout(DISCOVERTIMEOUT);
            return master.ReadHoldingRegisters(slave, address, 1)[0];
        }

        public Dictionary<ushort,Register> Registers(Dictionary<ushort,Register> addresses)
        {        	
        	// The copy is a new dictionary holding the same Register objects. Setting Value below
        	// therefore also updates the entries in the caller's dictionary.
        	Dictionary<ushort, Register> result = new Dictionary<ushort, Register>(addresses);

        	// If Open fails, connected stays false and the first Read throws.
        	if(!connected) Open();
        	SetTimeout(timeout);
            
            try
            {
                foreach(ushort address in addresses.Keys)
            	{
                    var data = Read(address, 1);
                	// Each address is read on its own with length 1, so a gap between addresses
                	// costs nothing extra but every entry is a separate request.
                	result[address].Value = data[address].Value;
            	}
            }
            catch(TimeoutException e) 
            {
                Close();
                throw new Exception(e.Message);
            }
            
            return result;            
        }	
        
        public void WriteRegisters(Dictionary<ushort,Register> addresses)
        {        	        	        	
        	if(!connected) Open();
        	SetTimeout(timeout);
                
        	try
            {
                foreach(ushort address in addresses.Keys)
    			{
                    // Entries marked ReadOnly are skipped. Every other entry goes out as its own
                    // single-register write.
                    if(!addresses[address].ReadOnly)
                    {
                        if(debug) Logs.Debug("WRITING MODBUS ADDRESS {0}({1}): {2}", address, address + 40000, addresses[address].Value);
                        Write(address, new ushort[] { addresses[address].Value });
                    }
    			}
			}
			catch(TimeoutException e) 
            {
                // A timeout from any write closes the port, so the next call reopens it before
                // writing.
                Close();
                throw new Exception(e.Message);
            }
        }

        public bool Connected() { return connected; }
    }
}    
