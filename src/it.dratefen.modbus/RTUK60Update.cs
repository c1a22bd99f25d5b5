/*
 * Reads a version record from a fixed offset in an update file, asks the user to confirm the move
 * from the device's revision to the file's one, then streams the file to the device over Modbus on
 * a BackgroundWorker. Run fills a FirmwareInfo from six consecutive 16-bit fields and builds a
 * second one from RTUK60 device constants, so both can be shown as "current > new" labels. On
 * confirmation it attaches three worker handlers and starts background_DoUpdate. That handler
 * sends unmount, reset-config and start commands, writes the file in 128-byte blocks through
 * sendUpdateBlock with retries, and then sends end and reset commands. Progress and the outcome go
 * back to the IWorkerForm, and the handlers are detached when the worker completes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using it.dratefen.logger;
using it.dratefen.types;

namespace it.dratefen.modbus
{
    /// <summary>
    /// Holds the six 16-bit fields read from the update file, or filled from device constants.
    /// Every machine check below masks MACHINE_ID with 0xFF00, so only its high byte is compared.
    /// </summary>
    public class FirmwareInfo
    {
        public int OPTIONS { get; set; }
        public int MODEL { get; set; }
        public int MACHINE_ID { get; set; }
        public int CODE { get; set; }
        public int REVISION { get; set; }
        public int BUILD { get; set; }

        /// <summary>
        /// Returns RTUK60.UNDEF unless the masked MACHINE_ID equals RTUK60.MACHINE_ID and CODE
        /// equals RTUK60.FW_CODE. Otherwise REVISION gives "major.middle", and BUILD (from
        /// FW_MIN_REV on) picks the prefix and a suffix.
        /// </summary>
        public string GetRevisionLabel()
        {
            string str;
            // CHECK RTUK60 MACHINE TYPE
            if ((MACHINE_ID & 0xFF00) == RTUK60.MACHINE_ID)
            {
                //CHECK FIRMWARE CODE TYPE
                if (CODE == RTUK60.FW_CODE)
                {
                    int major;
                    int middle;
                    int minor;
                    int build;

                    //CHECK FIRMWARE REVISION
                    if (REVISION >= RTUK60.FW_MIN_REV)
                    {
                        // Example: REVISION 105 and BUILD 20342 give major 1 and middle 5. BUILD %
                        // 10000 is 342, so minor is 3 and build is 42.
                        major = REVISION / 100;
                        middle = REVISION % 100;
                        minor = BUILD % 10000 / 100;
                        build = BUILD % 10000 % 100;

                        // Thresholds are tested from RELEASE down, so the first one BUILD reaches
                        // wins. Using the example values, a BUILD between FW_BUILD_RC and
                        // FW_BUILD_RELEASE gives "x01.05 C03.42", while a release build gives just
                        // "v01.05".
                        if (BUILD >= RTUK60.FW_BUILD_RELEASE) str = "v" + major.ToString("D2") + "." + middle.ToString("D2");
                        else if (BUILD >= RTUK60.FW_BUILD_RC) str = "x" + major.ToString("D2") + "." + middle.ToString("D2") + " C" + minor.ToString("D2") + "." + build.ToString("D2");
                        else if (BUILD >= RTUK60.FW_BUILD_BETA) str = "x" + major.ToString("D2") + "." + middle.ToString("D2") + " B" + minor.ToString("D2") + "." + build.ToString("D2");
                        else str = "x" + major.ToString("D2") + "." + middle.ToString("D2") + " A" + minor.ToString("D2") + "." + build.ToString("D2");
                    }
                    else
                    {
                        // Below FW_MIN_REV the BUILD field is ignored and the label is always the
                        // plain "v" form.
                        major = REVISION / 100;
                        middle = REVISION % 100;
                        str = "v" + major.ToString("D2") + "." + middle.ToString("D2");
                    }
                }
                else
                {
                    // END FIRMWARE CODE CHECK
                    str = RTUK60.UNDEF;
                }
            }
            else
            {
                // END RTUK60 MACHINE CHECK
                str = RTUK60.UNDEF;
            }
            return str;
        }

        public bool IsFirmwareMachineCompatible
        {
            get
            {
                // Unlike GetRevisionLabel, this compares against DEV_MACHINE_ID rather than
                // MACHINE_ID.
                return (MACHINE_ID & 0xFF00) == RTUK60.DEV_MACHINE_ID;
            }
        }

        /// <summary>
        /// True only when the masked MACHINE_ID equals DEV_MACHINE_ID, CODE equals DEV_CODE,
        /// REVISION is at least FW_MIN_REV and MODEL equals the given model exactly.
        /// </summary>
        public bool IsRtuModelCompatible(int model)
        {
            bool ok;
            // CHECK RTUK60 MACHINE TYPE
            if ((MACHINE_ID & 0xFF00) == RTUK60.DEV_MACHINE_ID)    {
                //CHECK FIRMWARE CODE TYPE
                if (CODE == RTUK60.DEV_CODE) {
                    //CHECK FIRMWARE REVISION
                    if (REVISION >= RTUK60.FW_MIN_REV && 
                        MODEL == model) ok = true;
                    else
                        ok = false;
                }else
                    ok = false;
            }else
                ok = false;

            return ok;
        }
    }
	
    /// <summary>
    /// The worker is created once per updater and reused. Its handlers are attached in Run and
    /// removed in background_UpdateCompleted.
    /// </summary>
    public class RTUK60Updater
    {
        private string Filename = null;
        private BackgroundWorker _bw = null;
        private IWorkerForm Form = null;

        public RTUK60Updater(string Filename, IWorkerForm Worker)
        {
            this.Filename = Filename;
            this.Form = Worker;
            _bw = new BackgroundWorker();
            _bw.WorkerSupportsCancellation = true;
            _bw.WorkerReportsProgress = true;
        }
        private int CheckFirmwareUpdate(FirmwareInfo info)
        {
            return 3;
        }

        public void Run()
        {
            string msg = "";
            BinaryReader file;
            FirmwareInfo frm;
            FirmwareInfo dev;
            int fwupd;
                 
            // LOAD THE UPDATE FILE
            file = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read));
                            
            // READ INFO FROM FIRMWARE
            frm = new FirmwareInfo();
            if(file!=null)
            {
                // BinaryReader reads each UInt16 little-endian, and the six fields must be read in
                // this order because they sit back to back from this offset.
                file.BaseStream.Position = 520176;
                frm.OPTIONS = file.ReadUInt16();
                frm.MODEL = file.ReadUInt16();
                frm.MACHINE_ID = file.ReadUInt16();
                frm.CODE = file.ReadUInt16();
                frm.REVISION = file.ReadUInt16();
                frm.BUILD = file.ReadUInt16();
                file.Close();
            }

            // CHECK FOR UPDATE
            fwupd = CheckFirmwareUpdate(frm);
            // A result of -1 reports a driver error and 0 reports an incompatible update. Any
            // other value goes on to the confirmation prompt.
            if (fwupd == -1)
            {
                Form.ShowMessage(MessageType.ERROR, MessageID.ERROR_MODBUS_DRIVER_INIT, "ERROR [02]");
            }
            else if (fwupd == 0)
            {
                // Firmware dot compatible
                Form.ShowMessage(MessageType.ERROR, MessageID.ERROR_INVALID_UPDATE, "ERROR [03]");
            }
            else
            {
                // Ask for update
                dev = new FirmwareInfo { BUILD = RTUK60.DEV_BUILD, REVISION = RTUK60.DEV_REV, CODE = RTUK60.DEV_CODE, MACHINE_ID = RTUK60.DEV_MACHINE_ID };

                // Shows the device-constant label first and the file label second, for example
                // "v01.05 > x01.06 C03.42".
                msg = String.Format("{0} > {1}", dev.GetRevisionLabel(),frm.GetRevisionLabel());
                if (Form.ShowMessage(MessageType.CONFIRM, MessageID.UPDATING_ASK_CONFIRM, msg) == MessageResult.CONFIRM)
                {
                    // start update process
                    _bw.WorkerReportsProgress = true;
                    _bw.WorkerSupportsCancellation = true;
                    // Handlers are attached only for a confirmed run and detached on completion,
                    // so calling Run again does not fire them twice.
                    _bw.DoWork += new DoWorkEventHandler(background_DoUpdate);
                    _bw.ProgressChanged += new ProgressChangedEventHandler(background_UpdateProgressChanged);
                    _bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(background_UpdateCompleted);
                    
                    _bw.RunWorkerAsync();
                    
                    Form.ShowForm();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. Any exception is caught below and rethrown, so
        /// RunWorkerCompleted receives it in e.Error.
        /// </summary>
        private void background_DoUpdate(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            BinaryReader file = null;
            RTUModel RTUModel = null;
            try
            {

                // Filename is set to null after a successful transfer, so a later start on the
                // same instance skips all the work.
                if (Filename != null && File.Exists(Filename))
                {
                    // LOAD THE UPDATE FILE
                    file = new BinaryReader(File.Open(this.Filename, FileMode.Open, FileAccess.Read));
                    RTUModel = RTUManager.CreateConnection(1000);
                    if(RTUModel == null){
                        throw(new Exception("Unable to load model!"));
                    }
                    RTUModel.Connect();

                  
                    if (file != null)
                    {
                        int offset = 0;
                        // Used only as the denominator of the progress percentage.
                        int maxbytes = 0x80000;
                        // One counter is shared by all blocks and reset to 40 after each
                        // successful send. Forty consecutive failures, each followed by a 500 ms
                        // pause, end the update with an exception.
                        int retry = 40;
                        int pos=0;

                        long full_size = new System.IO.FileInfo(this.Filename).Length;

                        worker.ReportProgress(0);
                        if(!RTUManager.IsConnected)
                        {
                            throw(new Exception("RTU not found! [00]"));
                        }

                        // 1. Give a chance to RTU to close all files

                        Thread.Sleep(500);
                        // The commands go out in a fixed order (unmount, reset config, then
                        // start), each after a 500 ms pause. SendRegister opens and closes the
                        // channel around every write.
                        Logger.Add(LogLevel.DEBUG, "UMOUNT SD");
                        RTUModel.SendRegister(RTUK60.REQ_EXE_ADDR, RTUK60.MODBUS_EXE_SD_UNMOUNT);
                        Thread.Sleep(500);
                        Logger.Add(LogLevel.DEBUG, "RESET CONFIG");
                        RTUModel.SendRegister(RTUK60.REQ_EXE_ADDR, RTUK60.MODBUS_EXE_RESET_CONFIG);

                        // 2. Prepare the RTU for firmware update

                        Thread.Sleep(500);
                        Logger.Add(LogLevel.DEBUG, "FW UPDATE START");
                        RTUModel.SendRegister(RTUK60.REQ_EXE_ADDR, RTUK60.MODBUS_EXE_FW_START);
                        worker.ReportProgress(1);

                        byte[] bytes;
                        int count = 0;
                        // The file is read in 4096-byte pages, and each page is split into 32
                        // blocks of 128 bytes. The loop continues only while a read returns a full
                        // page.
                        bytes = file.ReadBytes(4096);
                        while (bytes.Length == 4096)
                        {
                            pos = 0;
                            for (int chunk = 0; chunk < 32; chunk++)
                            {
                                // Setting e.Cancel makes the completed handler see e.Cancelled as
                                // true.
                                if (worker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    break;
                                }

                                bool sent = false;
                                while (!sent && retry > 0)
                                {
                                    // offset is the running device address across the whole file,
                                    // while pos is the index within the current page. Both advance
                                    // by 128 only after a successful send.
                                    if (sendUpdateBlock(offset, pos, bytes,RTUModel))
                                    {
                                        count++;
                                        pos+=128; 
                                        offset += 128;
                                        // Example: at offset 0x40000, offset*98 is 25690112, and
                                        // adding half of maxbytes gives 25952256. Dividing by
                                        // 524288 truncates to 49, so the reported progress is 51.
                                        worker.ReportProgress(2 + (((offset*98) + (maxbytes/2)) / maxbytes),String.Format("{0:n}/{1:n} Bytes",128*count,full_size));
                                        
                                        retry = 40;
                                        sent = true;
                                    }
                                    else
                                    {
                                        retry--;
                                        if(retry <= 0){
                                            throw(new Exception("Firmware update error! [01]"));
                                        }
                                        Thread.Sleep(500);
                                        Logger.Add(LogLevel.DEBUG, "RETRY: "+retry);
                                    }
                                }
                            }
                            bytes = file.ReadBytes(4096);
                        }
                        file.Close();
                        
                    }
                    // After cancellation the end and reset commands are not sent.
                    if (e.Cancel) return;
                    Filename = null;
                    

                    worker.ReportProgress(100,"Reboot...");
                    Thread.Sleep(500);
            
 
                    Logger.Add(LogLevel.DEBUG, "FW UPDATE END");
                    // End and reset follow the data with 500 ms gaps, and the 1500 ms wait comes
                    // before the model is closed.
                    RTUModel.SendRegister(RTUK60.REQ_EXE_ADDR, RTUK60.MODBUS_EXE_FW_END);
            
                    Thread.Sleep(500);
                    Logger.Add(LogLevel.DEBUG, "RESET DEVICE");
                    RTUModel.SendRegister(RTUK60.REQ_EXE_ADDR, RTUK60.MODBUS_EXE_RESET);
                    Thread.Sleep(1500);
                    RTUModel.Close();
                }
                
            }
            catch (Exception ex)
            {
                // Hides the form, closes the file and frees the connection before rethrowing. Only
                // the message is carried into the new exception.
                Form.HideForm();
                if (file != null) file.Close();
                if (RTUModel != null) RTUModel.Free();
                Logger.Add(LogLevel.DEBUG, "ERROR: "+ex.Message, ex);
                throw(new Exception(ex.Message));
            }
        }

        private void background_UpdateProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress without a state object shows the plain writing message. Otherwise the state
            // is cast to string and shown as byte counts or "Reboot...".
            if(e.UserState==null){
                Form.Update(e.ProgressPercentage, MessageID.UPDATING_WRITTING, null);
            }else{
                Form.Update(e.ProgressPercentage, MessageID.UPDATING_WRITTING_STATUS, (string)e.UserState);
            }

        }

        /// <summary>
        /// Error is checked before Cancelled, so a failed run is reported as an error even if
        /// cancellation was also requested.
        /// </summary>
        private void background_UpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Form.HideForm();
            if (e.Error != null)
            {
                Logger.Add(LogLevel.DEBUG, "UPDATE ERROR: "+e.Error.Message);
                Form.ShowMessage(MessageType.ERROR, MessageID.ERROR_GENERIC, e.Error.Message);
            }
            else if (e.Cancelled)
            {
                Logger.Add(LogLevel.DEBUG, "UPDATE CANCELLED");
                Form.ShowMessage(MessageType.ERROR, MessageID.ERROR_UPDATE_ERROR, "ERROR [04]");
            }
            else
            {
                Logger.Add(LogLevel.DEBUG, "UPDATE DONE");
                Form.ShowMessage(MessageType.OK, MessageID.UPDATING_DONE, "");
            }
            // Removing the handlers here lets a later Run attach them again without duplicates.
            _bw.DoWork -= new DoWorkEventHandler(background_DoUpdate);
            _bw.ProgressChanged -= new ProgressChangedEventHandler(background_UpdateProgressChanged);
            _bw.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(background_UpdateCompleted);
        }

        /// <summary>
        /// Builds a 67-register frame: the write command, the address as two 16-bit words, then 64
        /// registers of data taken from chunk starting at chunkidx.
        /// </summary>
        private bool sendUpdateBlock(int addr, int chunkidx, byte[] chunk, RTUModel RTUModel)
        {
            bool empty=true;
            UInt16 val=0xFFFF;
            UInt16[] adbuf = new UInt16[3+64];
            adbuf[0] = RTUK60.MODBUS_EXE_FW_WRITE;
            byte[] addrarr = BitConverter.GetBytes(addr);
            // On a little-endian host, addrarr[0] is the lowest byte. So adbuf[1] holds the low 16
            // bits and adbuf[2] the high 16 bits; addr 0x12345 gives 0x2345 then 0x0001.
            adbuf[1] = (UInt16)((addrarr[1]<<8)+addrarr[0]);
            adbuf[2] = (UInt16)((addrarr[3]<<8)+addrarr[2]);

            for (UInt16 reg = 0; reg < 64; reg++)
            {
               // Each pair of bytes becomes one register with the first byte high; bytes 0xAB and
               // 0xCD give 0xABCD. chunkidx advances by two per register, so 128 bytes are
               // consumed.
               val = (UInt16)(chunk[chunkidx++]<<8);
               val += (UInt16)(chunk[chunkidx++]&0x00FF);
                
               if (val != 0xFFFF) empty = false;
               adbuf[reg+3] = val;
            }

            // A block in which every register is 0xFFFF is not sent and still counts as success,
            // so the caller advances past it.
            if(empty) return true;

            try
            {
                // chunkidx now points just past the block, so the logged value is its end index
                // within the page.
                Logger.Add(LogLevel.DEBUG,"Write chunk: "+chunkidx);
                // Both a false result and an exception return false, which makes the caller retry
                // this block.
                if (!RTUModel.SendRegisters(RTUK60.REQ_EXE_ADDR, adbuf, false))
                {
                    return false;
                }
                
            }
            catch (Exception ex)
            {
                Form.Update(100, MessageID.ERROR_GENERIC, ex.Message);
                Logger.Add(LogLevel.DEBUG,"Error sending chunk: "+chunkidx,ex);
                return false;
            }

            return true;
        }
    }
}
