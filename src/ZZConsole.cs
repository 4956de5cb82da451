using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Text.RegularExpressions;
using System.Timers;

using MySql.Data.MySqlClient;

namespace ALNOVIK
{
    class ZZConsole
    {
        /// <summary>
        /// Config tokens split on commas and line feeds; a trailing carriage return survives the
        /// split and is removed by the Trim calls.
        /// </summary>
        static String[] Content;
        /// <summary>
        /// Digit-only tokens, each followed by a comma; send_mobile drops the last comma.
        /// </summary>
        static String mobile_str = "";
        /// <summary>
        /// Stays empty unless a valid server line is read, and empty means no message is sent.
        /// </summary>
        static String mobile_server = "";
        //定义间隔多久监测
        static int interval_time = 1200000;
        //每个IP被监测的次数
        static int each_ping_times = 3;
        //每被监测到指定次数所要发信息
        static int amount_times = 50;
        /// <summary>
        /// Ip_Times entries in config order; TimeEvent also locks on this list.
        /// </summary>
        static ArrayList time_out_log = new ArrayList();
        /// <summary>
        /// Set by send_mobile during a check, written into that check's log row, then cleared.
        /// </summary>
        static String is_send_mobile = "";
        static String write_log_path;//日志文件路径
        [STAThread]
        static void Main(string[] args)
        {
            // GB2312 is not available without this provider, so it must be registered before
            // ini_sys reads the config.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            //初始化程序变量
            ini_sys();
            //创建日志文件
            create_log_file();
            //计时器设置开始
            System.Timers.Timer timer = new System.Timers.Timer();
            // Elapsed runs on a pool thread, so ticks can overlap; the lock in TimeEvent
            // serialises them.
            timer.Elapsed += new System.Timers.ElapsedEventHandler(TimeEvent);
            // Set after ini_sys so a configured interval applies; the first check runs one full
            // interval after start (default 1200000 ms is 20 minutes), and a configured 0 makes
            // this setter throw.
            timer.Interval = interval_time;

            timer.Enabled = true;
            // Console.Read returns one character at a time, so the loop ends once a line
            // containing q is entered.
            System.Console.WriteLine("按 'q'键回车退出程序.");
            while (System.Console.Read() != 'q') ;
        }

        //开始做检测的方法
        private static void TimeEvent(Object source, ElapsedEventArgs e)
        {
            int MyHour, MyMin, MySec;

            MyHour = e.SignalTime.Hour;
            MyMin = e.SignalTime.Minute;
            MySec = e.SignalTime.Second;

            // Fields are not padded, so 9:05:03 prints as 9:5:3.
            System.Console.WriteLine(e.SignalTime.Date.ToString("yyyy-MM-dd") + "--" + MyHour + ":" + MyMin + ":"  + MySec);
            // One check at a time: a check that outlasts the interval holds back the next one.
            lock (time_out_log)
            {
                show_ping();
            }
        }

        //系统初始化
        private static void ini_sys()
        {
            // Relative to the working directory; a missing file throws here and ends the program
            // before the timer starts.
            string filepath = "config.ini";
            string allconfig = System.IO.File.ReadAllText(filepath, Encoding.GetEncoding("GB2312"));
            Content = allconfig.Split(new char[] { ',', '\n' });

            INIClass fileIni = new INIClass();

            //读取每个IP地址
            foreach (string s in Content)
            {
                if (s.Trim() != "")
                {
                    System.Console.WriteLine(s.Trim());
                    //发送短信给谁
                    if (fileIni.IsINT(s.Trim()) == true)
                    {
                        mobile_str = mobile_str + s.Trim() + ",";
                    }
                    //IP地址
                    if (fileIni.IsCorrectIP(s.Trim()) == true && s.Trim().StartsWith("<$S$>") == false)
                    {
                        Ip_Times it = new Ip_Times();
                        it.IP = s.Trim();
                        it.ip_times = 0;
                        time_out_log.Add(it);
                    }

                    //定义间隔时间
                    if (s.Trim().StartsWith("<$D$>") == true)
                    {
                        // "<$D$>600000" splits on '>' into "<$D$" and "600000", giving 600000 ms;
                        // non-digit or empty text keeps the previous value, while a digit string
                        // beyond Int32 throws here.
                        interval_time = fileIni.IsINT(s.Trim().Split(new char[] { '>' })[1].Trim()) == true ? Convert.ToInt32(s.Trim().Split(new char[] { '>' })[1].Trim()) : interval_time;
                    }
                    //每个IP检测次数
                    if (s.Trim().StartsWith("<$T$>") == true)
                    {
                        // Same parsing as the interval: the number of re-pings before an address
                        // counts as failed.
                        each_ping_times = fileIni.IsINT(s.Trim().Split(new char[] { '>' })[1].Trim()) == true ? Convert.ToInt32(s.Trim().Split(new char[] { '>' })[1].Trim()) : each_ping_times;
                    }
                    //每检测指定次数
                    if (s.Trim().StartsWith("<$A$>") == true)
                    {
                        // Same parsing: how many failed checks pass between repeated alerts.
                        amount_times = fileIni.IsINT(s.Trim().Split(new char[] { '>' })[1].Trim()) == true ? Convert.ToInt32(s.Trim().Split(new char[] { '>' })[1].Trim()) : amount_times;
                    }
                    //短信服务器（这个要放在最后面）
                    if (s.Trim().StartsWith("<$S$>") == true)
                    {
                        // Taken only if the text after '>' is a dotted address; otherwise the
                        // previous server stays.
                        mobile_server = fileIni.IsCorrectIP(s.Trim().Split(new char[] { '>' })[1].Trim()) == true ? s.Trim().Split(new char[] { '>' })[1].Trim() : mobile_server;
                    }
                }

            }
        }

        //写日志文件
        private static void create_log_file()
        {
            // The time_out_log folder must already exist; "hh" is a 12-hour clock, so morning and
            // evening starts can give the same name.
            write_log_path = "time_out_log/" + System.DateTime.Now.ToString("yyyyMMddhhmmss") + ".htm";
            FileInfo appendTextFile = new FileInfo(write_log_path);
            StreamWriter sw = null;
            try
            {
                //创建日志文件
                sw = appendTextFile.CreateText();
                sw.Close();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("不能创建日志文件！！" + e);
            }
        }

        //做检测动作
        private static void show_ping()
        {

            StringBuilder Strip_status, Strip_status_error, sbhtmltext;
            INIClass fileIni = new INIClass();

            //检测IP地址的状态
            string ip_address = "";
            // Addresses are checked one after another in config order, each taking at least two
            // ping runs.
            for (int i = 0; i < time_out_log.Count; i++)
            {
                ip_address = ((Ip_Times)time_out_log[i]).IP;
                sbhtmltext = new StringBuilder();
                Strip_status = new StringBuilder();
                Strip_status_error = new StringBuilder();
                //记录日志
                sbhtmltext.Append("<table cellpadding=\"1\" border=\"0\" cellspacing=\"1\" style=\"text-align:center;width:100%\">");
                sbhtmltext.Append("<tr>");
                sbhtmltext.Append("<td style=\"height:3px;width:90px\"></td><td style=\"width:110px\"></td><td style=\"width:80px\"></td><td></td>")
                    .Append("</tr>");
                //结果返回值
                Strip_status.Append(CmdPing(ip_address.Trim())[0]);
                Strip_status_error.Append(CmdPing(ip_address.Trim())[1]);
                if (ip_address.Trim() != "")
                {
                    if (fileIni.IsCorrectIP(ip_address.Trim()) == true)
                    {
                        //对检查结果进行区分
                        if (Strip_status.ToString() != "连接")
                        {
                            //检查IP出错再检查几次确认
                            int ii = 0;
                            // Re-pings up to each_ping_times times and stops at the first success;
                            // with 3 a failing address gets four status pings, with 0 none are
                            // repeated.
                            while (Strip_status.ToString() != "连接" && ii < each_ping_times)
                            {
                                ii++;
                                System.Console.WriteLine(ip_address + Strip_status.ToString());
                                Strip_status = new StringBuilder();
                                Strip_status.Append(CmdPing(ip_address.Trim())[0]);
                            }

                            // A retry that succeeds skips counting and alerting, and leaves the
                            // counter unchanged, but still writes a log row showing the final
                            // status.
                            if (Strip_status.ToString() != "连接")
                            {
                                for (int i2 = 0; i2 < time_out_log.Count; i2++)
                                {
                                    if (((Ip_Times)time_out_log[i2]).IP.Trim() == ip_address.Trim())
                                    {
                                        // Alerts when the counter is 0 or has reached
                                        // amount_times: with 50, consecutive failed checks alert
                                        // on the 1st, 51st and 101st, since the reset to 0 is
                                        // followed by the increment to 1. The reset happens even
                                        // when no server is set.
                                        if (((Ip_Times)time_out_log[i2]).ip_times == 0 || ((Ip_Times)time_out_log[i2]).ip_times >= amount_times)
                                        {
                                            if (mobile_server != "")
                                            {
                                                send_mobile(ip_address.Trim());
                                            }
                                            ((Ip_Times)time_out_log[i2]).ip_times = 0;
                                        }
                                        //失败次数加一
                                        ((Ip_Times)time_out_log[i2]).ip_times += 1;
                                    }
                                }
                            }
                            //记录日志
                            sbhtmltext.Append("<tr style=\"background:#D5D5D5; font-size:12px\">")
                            .Append("<td>")
                            .Append(ip_address.Trim())
                            .Append("</td>")
                            .Append("<td>")
                            .Append(System.DateTime.Now.ToString())
                            .Append("</td>")
                            .Append("<td>")
                            .Append(Strip_status.ToString())
                            .Append("</td>")
                            .Append("<td>")
                            .Append(Strip_status_error.ToString().Replace("\r\n", "").Replace("\n", "").Replace("Microsoft Windows XP [版本 5.1.2600](C) 版权所有 1985-2001 Microsoft Corp.", ""))
                            .Append("</td>")
                            .Append("</tr>")


                            .Append("<tr><td colspan=6 style='color:red;font-weight:bold'>")
                            .Append(is_send_mobile)
                            .Append("</td></tr></table>");

                            //写日志
                            FileStream t_fs = new FileStream(write_log_path, FileMode.Append, FileAccess.Write);
                            // Append mode adds one complete table per failing check, holding the
                            // address, time, final status, the second ping's raw output with line
                            // breaks and one banner line removed, and this check's message status.
                            StreamWriter t_sw = new StreamWriter(t_fs);
                            t_sw.WriteLine(sbhtmltext);
                            t_sw.Flush();
                            t_sw.Close();
                            t_fs.Close();

                            // Cleared so the message status does not show up in the next address's
                            // row.
                            is_send_mobile = "";//清空此次的短信服务状态提示
                        }
                        else
                        {
                            //当用一次监测成功后还原为0次
                            for (int i2 = 0; i2 < time_out_log.Count; i2++)
                            {
                                // A success resets every entry with this address, so its next
                                // failed check alerts at once.
                                if (((Ip_Times)time_out_log[i2]).IP.Trim() == ip_address.Trim())
                                {
                                    ((Ip_Times)time_out_log[i2]).ip_times = 0;
                                    System.Console.WriteLine(ip_address.Trim() + "--OK" );
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 通过dos命令执行ping命令
        /// </summary>
        /// <param name="strIp"></param>
        /// <returns></returns>
        private static String[] CmdPing(string strIp)
        {
            String[] strarr = new String[2];
            // Keeps the text written to cmd.exe to letters, digits, dots and hyphens; null, empty
            // or anything else returns the unresolved-host status without starting a process.
            if (strIp == null || !Regex.IsMatch(strIp, @"^[0-9A-Za-z.\-]+$"))
            {
                strarr[0] = "无法解析主机";
                strarr[1] = "";
                return strarr;
            }

            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            p.Start();
            // One echo request; the following "exit" ends cmd.exe, and without it ReadToEnd would
            // never return, since the shell keeps its output open.
            p.StandardInput.WriteLine("ping -n 1 " + strIp);
            p.StandardInput.WriteLine("exit");
            String resultall = p.StandardOutput.ReadToEnd();

            // Matching is on these literal English phrases; output without any of them falls into
            // the last branch.
            if (resultall.IndexOf("(0% loss)") != -1)
            {
                strarr[0] = "连接";
            }
            else if (resultall.IndexOf("Destination host unreachable.") != -1)
            {
                strarr[0] = "无法到达目的主机";
            }
            else if (resultall.IndexOf("Request timed out.") != -1)
            {
                strarr[0] = "超时";
            }
            else if (resultall.IndexOf("Unknown host") != -1)
            {
                strarr[0] = "无法解析主机";
            }
            else
            {
                // The whole output, shell banner and echoed commands included, becomes the status;
                // it never equals the success text, so show_ping treats it as a failure.
                strarr[0] = resultall;
            }

            p.Close();
            // The full output is returned either way as the second element.
            strarr[1] = resultall;
            return strarr;
        }



        //用短信进行提交服务器连接不成功的消息
        private static void send_mobile(String IP_str)
        {
            try
            {
                using MySqlConnection sms_connection = new MySqlConnection("server=" + mobile_server + ";User id=im;Pwd=<password>;Database=im;charset=gb2312");
                String sms_sql = "insert into api_mt_gmoa(sm_id,mobiles,content) values('000',@mobiles,@content)";
                MySqlCommand sms_command = new MySqlCommand(sms_sql, sms_connection);
                // "111,222," becomes "111,222"; with no numbers configured, Remove gets index -1
                // and throws, which the catch turns into the error status.
                sms_command.Parameters.AddWithValue("@mobiles", mobile_str.Remove(mobile_str.Length - 1, 1));
                sms_command.Parameters.AddWithValue("@content", IP_str + "服务器连接失败！");

                // The connection opens here, so a wrong server address fails at this call and goes
                // to the catch.
                sms_command.Connection.Open();
                sms_command.ExecuteNonQuery();
                sms_connection.Close();
                // Read later by show_ping, which writes it into the log row of the same check.
                is_send_mobile = "警告短信已经发送给：" + mobile_str.Remove(mobile_str.Length - 1, 1);
            }
            catch
            {
                // Any failure sets this text and nothing is rethrown, so monitoring goes on.
                is_send_mobile = "短信服务出错，不能发送短信！请检查提供的短信服务器IP是否正确";
            }
        }

    }
}
