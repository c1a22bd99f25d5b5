/*
 * Keeps a table of Modbus holding registers loaded from a text model file and moves their values
 * between that table and a device through an AModbusChannel. Load fills the dictionary keyed by
 * tag, and SetRegister stages a value and flags it. The bulk SendRegisters writes only flagged
 * registers, while ReceiveRegister reads every one. A channel must be set with SetupModbusTCP or
 * SetupModbusRTU first, because Connect and Close throw without one. The single-register and
 * raw-array helpers connect if needed and close after each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Timers;
using System.IO.Ports;
using it.dratefen.types;
using it.dratefen.logger;

namespace it.dratefen.modbus
{
	public class RTUModel
	{
        /// <summary>
        /// Set only when Load fails, and never cleared afterwards.
        /// </summary>
        private Exception _lastex = null;
        public Exception LastError{
        	get{ return _lastex; }
        }

		private Dictionary<string, ModbusRegister> _regs = new Dictionary<string, ModbusRegister>();
        public Dictionary<string, ModbusRegister> Registers
        {
        	get { return _regs;}
        }

        private AModbusChannel _connection = null;

        public RTUModel()
        {          
        }

        /// <summary>
        /// Each non-blank line is "tag,address,type" plus a length field for string types. Any
        /// parse error or duplicate tag makes Load return false, and registers added from earlier
        /// lines stay in the table.
        /// </summary>
        public bool Load(string ModelFileName)
        {
            string[] regsel;
            ushort tmplen;

            try
            {
				Logger.Add(LogLevel.EXTREME,"Loading Model "+ModelFileName);
                if(!System.IO.File.Exists(ModelFileName))
                {
                    throw new Exception("File not found");
                }

                string[] lines = System.IO.File.ReadAllLines(ModelFileName);
                foreach (string line in lines)
                {
                    if (line.Trim() != "") // skip empty lines
                    {
                        regsel = line.Trim().Split(',');
                        tmplen = 0;
                        // INT16 takes one register, INT32 and FLOAT32 take two, and FLOAT64 takes
                        // four. LSTRING and STRING take the count given in the fourth field.
                        switch (regsel[2].Trim().ToUpper())
                        {
                                case "INT16":
                                    tmplen = 1;
                                    break;
                                case "INT32":
                            	    tmplen = 2;
                                    break;
                                case "FLOAT32":
                                    tmplen = 2;
                                    break;
                                case "FLOAT64":
                                    tmplen = 4;
                                    break;
                                case "LSTRING":
                                    tmplen = Convert.ToUInt16(regsel[3]);
                                    break;
                                case "STRING":
                                    tmplen = Convert.ToUInt16(regsel[3]);
                                    break;
                        }

                        Logger.Add(LogLevel.DEBUG,String.Format("  TAG {0}:{1} LEN {2}",regsel[0],regsel[1],regsel[2]));
                        
                        // Dictionary.Add throws on a repeated tag. A length of 0, from an
                        // unrecognised type, is stored as 1.
                        _regs.Add(regsel[0], new ModbusRegister() { Tag = regsel[0], RegAddress = Convert.ToUInt16(regsel[1]), Lenght = tmplen>0 ? tmplen : (ushort)1, Value = null, Updated = false, Type = regsel[2].Trim().ToUpper() });
                    }
                }

                Logger.Add(LogLevel.EXTREME, String.Format("Model Loaded {0} tags",_regs.Count));
                return true;
            }
            catch (Exception ex)
            {
				_lastex = ex;
                Logger.Add(LogLevel.ERROR,"Error in RTUModel Init",ex);
               
                return false;
            }
        }

        public void SetRegister(string Tag, Object Data)
        {
            // An unknown tag is only logged as a warning, and nothing is stored.
            if (_regs.ContainsKey(Tag))
            {
                _regs[Tag].SetValue(Data);
                _regs[Tag].Updated = true;
                Logger.Add(LogLevel.DEBUG,String.Format("  SET TAG {0}:{1}.{2} = {3}",_regs[Tag].Tag,_regs[Tag].RegAddress, _regs[Tag].Lenght, _regs[Tag].Value));
            }
            else
            {
                Logger.Add(LogLevel.WARN,String.Format("  TAG {0} NOT FOUND",Tag));
            }
        }

        public void SetupModbusTCP(String IP, int Port, int Timeout)
        {
            _connection = new ModbusTCPIP(IP, Port, Timeout);
        }

        public void SetupModbusRTU(string COM, int BaudRate, int DataBits, Parity ParityMode, StopBits StopBitsData, int Timeout)
        {
            _connection = new ModbusRTU(COM,BaudRate,DataBits,ParityMode,StopBitsData,Timeout);
        }

        /// <summary>
        /// Reads every register in dictionary order and reports progress before each one; with four
        /// tags it reports 0, 25, 50 and 75. The method always returns true, and read exceptions
        /// propagate to the caller.
        /// </summary>
        public bool ReceiveRegister(IWorkerForm Worker)
        {
            int count=0;

            Worker.Update(0,MessageID.UPDATING_CHECK_FW,"");
            Connect();
            foreach (ModbusRegister mr in _regs.Values)
            {
                Worker.Update(count * 100 / _regs.Count, MessageID.UPDATING_READ_GENERIC,"");
                Logger.Add(LogLevel.DEBUG,String.Format("Reading {0}:{1}.{2}...",mr.Tag,mr.RegAddress,mr.Lenght));
                mr.SetValue(_connection.ReadHoldingRegisters(mr.RegAddress, mr.Lenght));
                Logger.Add(LogLevel.DEBUG,String.Format("Reading {0}:{1}.{2} = {3}",mr.Tag,mr.RegAddress,mr.Lenght,mr.Value));
                count+=1;
            }

            Worker.Update(0,MessageID.UPDATING_CLOSE,"");
            _connection.Close();
            return true;
        }

        public bool SendRegisters(IWorkerForm Worker)
        {
            int count = 0;
            bool res = true;

            Worker.Update(0, MessageID.UPDATING_CHECK_FW, "");
            Connect();
            foreach (ModbusRegister mr in _regs.Values)
            {
                Worker.Update(count * 100 / _regs.Count, MessageID.UPDATING_SEND_GENERIC, "");
                // Only registers flagged by SetRegister are written, and each flag is cleared
                // after its write is attempted.
                if(mr.Updated){
                  Logger.Add(LogLevel.DEBUG,String.Format("Sending {0}:{1}.{2} = {3}",mr.Tag,mr.RegAddress,mr.Lenght,mr.Value));
                
                    // A failed write makes the result false but does not stop the remaining
                    // writes.
                    res &= _connection.WriteHoldingRegisters(mr.RegAddress, mr.GetValue());
                    mr.Updated = false;
                }
                else
                {
                    Logger.Add(LogLevel.DEBUG, String.Format("Skipping {0}:{1}.{2} = {3}", mr.Tag, mr.RegAddress, mr.Lenght, mr.Value));

                }

                count += 1;
            }

            Worker.Update(0, MessageID.UPDATING_CLOSE, "");
            _connection.Close();
            return res;
        }

        /// <summary>
        /// After Free the channel is null, so Connect and Close throw until a Setup method is
        /// called again.
        /// </summary>
        public void Free()
        {
            if (_connection != null)
            {
                _connection.Close();
                _connection = null;
            }
        }

        /// <summary>
        /// Opens the channel if it is not connected and closes it after the single write, so
        /// consecutive calls reconnect each time.
        /// </summary>
        public bool SendRegister(ushort Reg, ushort Value)
        {
            Connect();
            bool res = _connection.WriteHoldingRegister(Reg, Value);
            Close();
            return res;
        }

        public ushort[] ReadRegisters(ushort Reg, ushort Count)
        {
            Connect();
            ushort[] regs = _connection.ReadHoldingRegisters(Reg,Count);
            Close();
            return regs;
        }

        public bool SendRegisters(ushort Reg, ushort[] Value, bool AutoOpen=true)
        {
            Connect();
            bool res = _connection.WriteHoldingRegisters(Reg, Value);
            Close();
            return res;
        }

        /// <summary>
        /// Throws when no Setup method has created a channel. Otherwise it connects only if the
        /// channel is not already connected.
        /// </summary>
        public void Connect()
        {
            if (_connection == null)
            {
                throw new Exception("No Modbus Driver defined");
            }
            if (!_connection.Connected)
            {
                _connection.Connect();
            }
        }

        public void Close()
        {
            if (_connection == null)
            {
                throw new Exception("No Modbus Driver defined");
            }
            if (_connection.Connected)
            {
                _connection.Close();
            }
        }
	}
}
