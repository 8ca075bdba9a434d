/*
 * Handles a start or restart request for a service listed by the SMO WMI ManagedComputer, and
 * reports the outcome as a process exit code. Main validates the three arguments with CheckInput,
 * takes the part after the backslash in the third argument as the service name, and stores it on
 * the SmoAccess helper before calling StartService or ReStartService. Both operations judge
 * success by the helper's IsServiceRunning result being 0. Any exception or failed check yields
 * exit code 1.
 */
using System;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo.Wmi;

namespace ServiceOp
{
    public interface ISmoAccess
    {
        bool StartService();
        bool ReStartService();
    }

    class ClSmoAccess: ISmoAccess
    {
        #region 定数

        /// <summary>
        /// Exit codes returned by Main: 0 on success, 1 on any validation failure, operation
        /// failure or exception.
        /// </summary>
        private const int RET_SUCCESSFULLY = 0;
        private const int RET_UNSUCCESSFULLY = 1;
        #endregion

        #region 列挙型

        /// <summary>
        /// Enum names are compared through ToString against args[0] and args[1], so the accepted
        /// words are exactly "sql", "start" and "restart", case-sensitive.
        /// </summary>
        private enum eType { sql };

        private enum eOperation { start ,restart };
        #endregion

        #region  変数
        /// <summary>
        /// Backslash separator shared by CheckInput and Main for splitting the third argument.
        /// </summary>
        static char[] delim = { '\\' };

        private ManagedComputer l_comp;
        private Service svc = null;
        private SmoAccess.ClSmoAccess smoAccess;
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ClSmoAccess()
        {
            l_comp = new ManagedComputer();
            smoAccess = new SmoAccess.ClSmoAccess();
        }

        static int Main(string[] args)
        {
            try
            {
                bool bRet = CheckInput(args);
                if (!bRet)
                {
                    return RET_UNSUCCESSFULLY;
                }

                if (args[0] == eType.sql.ToString())
                {
                    ClSmoAccess obj = new ClSmoAccess();

                    // CheckInput has already required exactly two parts, so sql[1] exists; for
                    // "HOST\NAME" the service name becomes "NAME".
                    string[] sql = args[2].Split(delim );
                    obj.smoAccess.ServiceName = sql[1];

                    // 起動
                    if (args[1] == eOperation.start.ToString())
                    {
                        bRet=obj.StartService();
                    }
                    // 再起動
                    else if (args[1] == eOperation.restart.ToString())
                    {
                        bRet =obj.ReStartService();
                    }

                    if (!bRet)
                    {
                        return RET_UNSUCCESSFULLY;
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions from validation, the helper or the WMI calls become exit code 1
                // instead of escaping Main.
                return RET_UNSUCCESSFULLY;
            }

            return RET_SUCCESSFULLY;
        }

        /// <summary>
        /// 起動
        /// </summary>
        public bool StartService()
        {
            // サービス稼働状況の取得
            int iRet = smoAccess.IsServiceRunning();
            
            // サービスが稼働してない場合
            if (iRet != 0)
            {
                // Any nonzero status from IsServiceRunning makes the start request fail.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 再起動
        /// </summary>
        public bool ReStartService()
        {
            // サービス稼働状況の取得
            int iRet = smoAccess.IsServiceRunning();

            // The service is stopped only when the helper reports 0; otherwise control goes
            // straight to the wait and recheck.
            if (iRet == 0)
            {
                // Looks up the service by the name Main set on the helper, and keeps the reference
                // in svc.
                svc = l_comp.Services[smoAccess.ServiceName];

                // サービス停止
                svc.Stop();
            }
            // 5秒停止（起動してくる場合もあるから）
            System.Threading.Thread.Sleep(5000);

            // サービス稼働状況の取得
            iRet = smoAccess.IsServiceRunning();

            // サービスが稼働してない場合
            if (iRet != 0)
            {
                // No start call is made after the stop, so success requires the service to report
                // 0 again by the end of the 5 second wait.
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Checks argument count, type, operation and path shape in that order, returning false at
        /// the first failure.
        /// </summary>
        private static bool CheckInput(string[] args)
        {
            bool bRet = false;

            // The message box appears only for fewer than three arguments; every later failure
            // returns false without a message.
            if (args == null || args.Length <= 2)
            {
                MessageBox.Show("この機能は単独では起動できません。", "ServiceOP", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return (bRet);
            }

            // 種別
            foreach (eType i in Enum.GetValues(typeof(eType)))
            {
                if (args[0] == i.ToString())
                {
                    bRet = true;
                    break;
                }
            }

            if (!bRet)
            {
                return (bRet);
            }

            // Reset so the operation check starts from false.
            bRet = false;
            // 操作
            foreach (eOperation i in Enum.GetValues(typeof(eOperation)))
            {
                if (args[1]==i.ToString())
                {
                    bRet = true;
                    break;
                }
            }

            if (!bRet)
            {
                return (bRet);
            }

            // サービスパス
            string[] sql = args[2].Split(delim ); 
            // Exactly one backslash is required: "HOST\NAME" passes, while "NAME" or "A\B\C" fail.
            if (sql.Length != 2)
            {
                return false;
            }

            return true;
        }
    }
}
