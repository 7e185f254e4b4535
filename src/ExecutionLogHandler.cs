/*
 * Appends timestamped lines tagged with a level and a program area to a log file, and drops
 * messages below a static minimum level. GetLogLevel reads that minimum from an ini file in the
 * working directory and falls back to INFO. Messages logged before it runs are filtered by the
 * default INFO threshold. The file path and the level are static, so they apply to every caller in
 * the process. LogPrint opens and closes the file on each call, so nothing stays open between
 * messages.
 */
using System;
using System.IO;

namespace iStoLogTransfer
{
    public class ExecutionLogHandler
    {        
        /// <summary>
        /// A relative name is resolved against the current directory; SetLogFilePath replaces it.
        /// </summary>
        private static string executionLogName = "iStoLogTransfer.log";

        /// <summary>
        /// Levels rise with severity, and LogPrint compares them numerically.
        /// </summary>
        public const byte MSG_TRACE = 1;
        public const byte MSG_DEBUG = 2;
        public const byte MSG_INFO  = 3;
        public const byte MSG_WARN  = 4;
        public const byte MSG_ERROR = 5;

        /// <summary>
        /// Area codes become bracketed labels through LogFuncMsg.
        /// </summary>
        public const byte FUNC_ENV         = 1;
        public const byte FUNC_AWS_UPLOAD  = 2;
        public const byte FUNC_SIGNATURE   = 3;

        //ログレベル情報
        private static byte logLevel = MSG_INFO;            //ログレベルのデフォルトはINFO

        //ログ設定ファイル
        private static string logConfigName = "log_config_for_v_gen2.ini";

        //ログ出力
        public static void LogPrint(byte level, byte func, string logMsg)
        {
            // The file is opened for appending, and created if missing, even when the message is
            // then filtered out.
            using (StreamWriter sw = new StreamWriter(executionLogName, true))  //追記として開く
            {
                // For example, with logLevel INFO (3), a DEBUG (2) message is dropped and a WARN
                // (4) message is written.
                if (level >= logLevel)
                {
                    // The line is the timestamp, a level label such as " INFO :", an area label
                    // such as " [aws upload]    ", then the message, with no other separators.
                    sw.WriteLine(GetDate() + LogLevelMsg(level) + LogFuncMsg(func) + logMsg);   //内容出力
                }
            }
        }

        //ログレベルの取得
        public static void GetLogLevel()
        {
            try
            {
                // The whole file is lowercased and stripped of spaces, tabs and CRs, then the
                // first line containing "level=" is taken, so "Level = Debug" becomes
                // "level=debug". A line such as "loglevel=warn" is also picked, then falls to the
                // default case, because the switch needs an exact match.
                using (StreamReader sr = new StreamReader(logConfigName))
                {
                    //ログ設定ファイルを読み込む
                    var rlt = Array.Find(sr.ReadToEnd().ToLower().Replace(" ", "").Replace("\t", "").Replace("\r", "").Split('\n'), l => l.Contains("level=")) ?? "";
                    //iniファイルの記載のうち、ログレベル部分を抜き出してLogLevel変数に利用。
                    if (rlt.Contains("level="))
                    {
                        switch (rlt)
                        {
                            case "level=trace":
                                logLevel = ExecutionLogHandler.MSG_TRACE;
                                break;
                            case "level=debug":
                                logLevel = ExecutionLogHandler.MSG_DEBUG;
                                break;
                            case "level=info":
                                logLevel = ExecutionLogHandler.MSG_INFO;
                                break;
                            case "level=warn":
                                logLevel = ExecutionLogHandler.MSG_WARN;
                                break;
                            case "level=error":
                                logLevel = ExecutionLogHandler.MSG_ERROR;
                                break;
                            // An unrecognised value is reported at WARN and the level goes back to
                            // INFO.
                            default:
                                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_WARN, ExecutionLogHandler.FUNC_ENV, "実行ログ設定ファイル(log_config_v_gen2.ini)の不正記述を検出した。(記述内容:" +  rlt+ ")");
                                logLevel = ExecutionLogHandler.MSG_INFO;
                                break;
                        }
                    }
                    else
                    {
                        // No line containing "level=" was found, so INFO is used.
                        ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_WARN, ExecutionLogHandler.FUNC_ENV, "実行ログ設定ファイル(log_config.ini)内にログレベルの記述が見つからない。");
                        logLevel = ExecutionLogHandler.MSG_INFO;
                    }
                }
            }
            catch (System.IO.FileNotFoundException e)
            {
                // Only FileNotFoundException is caught; other I/O errors go to the caller, and
                // MainProgram calls this outside its try block.
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_WARN, ExecutionLogHandler.FUNC_ENV, "実行ログ設定ファイルを開けませんでした:" + e.Message);
                logLevel = ExecutionLogHandler.MSG_INFO;
            }

            // This line is written only when the resulting level is TRACE or DEBUG.
            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_ENV, string.Format("設定されたログレベル：{0} (1:TRACE、2:DEBUG、3:INFO、4:WARN、5:ERROR)",logLevel));
        }
        
        //ログレベル文字列取得
        private static string LogLevelMsg(byte level)
        {
            // The labels are padded to the same width; any other value prints UNDEF.
            switch (level)
            {
                case MSG_TRACE:
                    return " TRACE:";
                case MSG_DEBUG:
                    return " DEBUG:";
                case MSG_INFO:
                    return " INFO :";
                case MSG_WARN:
                    return " WARN :";
                case MSG_ERROR:
                    return " ERROR:";
                default:
                    return " UNDEF:";
            }
        }

        //ログ出力FUNC文字列取得
        private static string LogFuncMsg(byte func)
        {
            // The labels are padded so that messages line up.
            switch (func)
            {
                case FUNC_ENV:
                    return " [openv check]   ";
                case FUNC_AWS_UPLOAD:
                    return " [aws upload]    ";
                case FUNC_SIGNATURE:
                    return " [signature]     ";
                default:
                    return " [unknown func]  ";
            }
        }


        //ログの時刻取得
        private static string GetDate()
        {
            // Uses local time on a 24-hour clock.
            DateTime dt = DateTime.Now;
            return string.Format("{0:yyyy/MM/dd HH:mm:ss}", dt);
        }

        //ログファイルを外部から変更する手段
        public static void SetLogFilePath(string path)
        {
            // Affects only later LogPrint calls; the path is not checked here.
            executionLogName = path;
        }
    }
}
