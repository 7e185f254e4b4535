/*
 * Command-line uploader that takes a folder path and an optional "-C", decrypts connection values
 * from access_key.code in the working directory, finds a working SFTP connection by trying up to
 * four proxy sources in turn, then uploads each file directly inside the folder. The exit code is
 * 0 after uploads or a finished connection test, 1 for bad arguments or a missing code file, and 2
 * for any later failure. The decrypted values flow from AnalysisAccessCode into static fields and
 * then into one key-authentication method shared by every attempt. The first ConnectionInfo that
 * connects is reused for the uploads, and each upload opens its own connection.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Renci.SshNet;
using System.Diagnostics.CodeAnalysis;

namespace iStoLogTransfer
{
    public class iStoLogTransferProgram
    {
        /// <summary>
        /// Static state set from the decrypted file; the proxy fields are overwritten by each proxy
        /// method in the loop below.
        /// </summary>
        private static String UserId = "";                  //AWSのユーザID
        private static string SftpServerEndPoint = "";      //AWSのSFTPサーバエンドポイント
        private static string pass_phrase = "";             //接続シークレットコードから取得した秘密鍵のパスフレーズ
        private static string private_key = "";             //接続シークレットコードから取得した秘密鍵
        private static string proxy_server = "";            //プロキシサーバ情報
        private static int    proxy_port = 0;               //プロキシポート情報

        /// <summary>
        /// Relative name, resolved against the current directory.
        /// </summary>
        private const string IioTCode = "access_key.code";
        
        //エントリポイント
        [ExcludeFromCodeCoverage]
        public static int Main(string[] args)
        {
            // Returns MainProgram's code unchanged as the process exit code.
            return MainProgram(args);
        }

        public static int MainProgram(string[] args)
        {

            int rtn = 0;
            int cnn_test_fg = 0;

            // The log level is read first so that every following message honours the ini setting.
            ExecutionLogHandler.GetLogLevel();
            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_INFO, ExecutionLogHandler.FUNC_AWS_UPLOAD, "AWSアップロード処理を開始します。");

            //引数チェック
            if(args.Length == 0)
            {
                // With no folder path the program exits with 1.
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_ERROR, ExecutionLogHandler.FUNC_AWS_UPLOAD, "引数が不足しています");
                rtn = 1;
                return rtn;
            }

            //引数が2つの場合、-Cであることを確認。他の場合はエラー
            if(args.Length == 2)
            {
                // The match is exact and case-sensitive, so "-c" is rejected. A single argument
                // means a normal upload, and three or more are rejected below.
                if(args[1] == "-C")
                {
                    cnn_test_fg = 1;
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_INFO, ExecutionLogHandler.FUNC_AWS_UPLOAD, "接続テストモードで動作します。");
                }
                else
                {
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_ERROR, ExecutionLogHandler.FUNC_AWS_UPLOAD, "引数が不正です");
                    rtn = 1;
                    return rtn;
                }
            }
            else if(args.Length > 2)
            {
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_ERROR, ExecutionLogHandler.FUNC_AWS_UPLOAD, "引数が不正です");
                rtn = 1;
                return rtn;
            }

            // From here on, any exception ends the run with code 2.
            try
            {
                //秘密鍵ファイルを見に行く。
                if(!File.Exists(IioTCode))
                {
                    // Logged only at DEBUG, so under the default INFO level the exit code 1 comes
                    // with no line explaining it.
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD,"iiotコードファイル(access_key.code)が存在しない。※カレントフォルダ =" + Environment.CurrentDirectory);
                    rtn = 1;
                    return rtn;
                }

                //iiotコードファイの内容を取得
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "iiotコードファイルを読み込みます。");
                var analysis_access_key = new AnalysisAccessCode();

                //iiotコードファイルの解析トライ
                analysis_access_key.AnalysisSecretData(IioTCode);

                UserId = analysis_access_key.GetUsrId();
                SftpServerEndPoint = analysis_access_key.GetSftpServerEndPoint();
                pass_phrase = analysis_access_key.GetPassPhrase();
                private_key = analysis_access_key.GetPrivateKey();
                proxy_server = analysis_access_key.GetProxyServer();
                proxy_port = analysis_access_key.GetProxyPort();

                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "秘密鍵を取得しました。");

                // These TRACE lines appear only when the ini file sets level=trace.
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD,"情報1:"+ UserId);
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD,"情報2:"+ proxy_server);
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD,$"情報3:{proxy_port}");

                //正しいSSH.NETの認証方法を取得
                var pk = new MemoryStream(Encoding.UTF8.GetBytes(private_key)); //秘密鍵文字列配置用のストリーム

                // The key text is wrapped in a stream so PrivateKeyFile can parse it with the
                // passphrase; a malformed key or a wrong passphrase throws here, giving exit code
                // 2.
                var auth_method = new PrivateKeyAuthenticationMethod(UserId, new[] {
                                         new PrivateKeyFile(pk , pass_phrase) //秘密鍵の受け渡し
                                   });

                // Null means no attempt has connected yet; the loop and the check after it both
                // test for it.
                ConnectionInfo connection_info = null;

                // The loop stops at the first non-null result. Methods 1 to 3 attempt a connection
                // only when they find a proxy. Only method 4 always attempts one, and it connects
                // directly when the code file gave no proxy.
                for (int i = 1; i <= 4; i++)
                {
                    //プロキシ取得には4つの方法が存在し、一つでも取得できれば、接続をテストしに行く。
                    //接続に失敗すれば、次の方法のプロキシ取得
                    //
                    //  方法１:コマンドラインユーティリティ"NETSH"を使用して、現在設定されているプロキシ情報を取得
                    //  方法２:.Net Framework標準の関数 .Net.GetProxy からプロキシ情報を取得。
                    //  方法３:.Net Framework標準の関数 Get-ItemPropertyからプロキシ情報を取得。
                    //  方法４:認証システムで必要な暗号化コードにプロキシ情報が存在したときに接続するかどうか
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, string.Format("方法{0} での接続テストを実施。", i));

                    switch (i)
                    {
                        // Runs netsh through cmd with no window and captures its output as text.
                        case 1:
                            //NETSHコマンドを実行
                            var ps = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c netsh winhttp show proxy")
                            {
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                StandardOutputEncoding = System.Text.Encoding.Default,
                                StandardErrorEncoding = System.Text.Encoding.Default
                            });
                            //NETSHコマンドの結果取得
                            var psOutput = ps.StandardOutput.ReadToEnd();

                            // Standard output is read to the end before WaitForExit, since waiting
                            // first could block once the output pipe fills.
                            ps.WaitForExit();
                            ps.Close();

                            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD, "netsh winhttp show proxyの出力結果:" + psOutput);

                            //結果から、プロキシサーバ情報の抽出
                            //プロキシサーバ情報はない場合、プロキシ情報取得＆接続トライ
                            var match = System.Text.RegularExpressions.Regex.Match(psOutput, @"プロキシ サーバー:\s*(http://|https://)?([\w\.\-]+):(\d+)");

                            if (match.Success)
                            {
                                proxy_server = match.Groups[2].Value.Trim();
                                proxy_port = int.Parse(match.Groups[3].Value);

                                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "方法1で取得したプロキシサーバ:" + proxy_server + "プロキシポート:" + proxy_port);

                                connection_info = TryConnectSFTPServer(proxy_server, proxy_port, UserId, SftpServerEndPoint, auth_method);
                            }
                            break;
                        
                        // Asks the system proxy settings which proxy would serve a fixed HTTPS
                        // address.
                        case 2:
                            //プロキシ情報を取得
                            //プロキシサーバ情報はない場合、プロキシ情報取得＆接続トライ
                            var target_uri = "https://hoge.fuga.example.com/hogehoge/";

                            var targetUri = new Uri(target_uri);
                            var proxyUri = System.Net.WebRequest.GetSystemWebProxy().GetProxy(targetUri);


                            // GetProxy returns the target URI itself when no proxy applies, which
                            // the host comparison below relies on.
                            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD, $"proxyUri={proxyUri}" + $"  proxyUri.Host={proxyUri.Host}");
                            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD, $"targetUri={targetUri}" + $"  targetUri.Host={targetUri.Host}");

                            //プロキシ情報が取得できなかった場合、プロキシホストにターゲットホストのコピーが入る。
                            if (proxyUri.Host != targetUri.Host)
                            {
                                proxy_server = proxyUri.Host;
                                proxy_port = proxyUri.Port;

                                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "方法2で取得したプロキシサーバ:" + proxy_server + "プロキシポート:" + proxy_port);

                                connection_info = TryConnectSFTPServer(proxy_server, proxy_port, UserId, SftpServerEndPoint, auth_method);
                            }
                            break;
                        
                        // Reads the current user's Internet Settings registry values through
                        // PowerShell instead of netsh.
                        case 3:
                            //プロキシ情報を取得
                            //プロキシサーバ情報はない場合、プロキシ情報取得＆接続トライ
                            ProcessStartInfo startInfo = new ProcessStartInfo("powershell.exe", "Get-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings'");
                            startInfo.CreateNoWindow = true;
                            startInfo.UseShellExecute = false;
                            startInfo.RedirectStandardOutput = true;
                            startInfo.RedirectStandardError = false;
                            Process process = Process.Start(startInfo);

                            // 標準出力の読み取り
                            var output = process.StandardOutput.ReadToEnd();

                            // As in method 1, the output is read fully before waiting for the
                            // process.
                            process.WaitForExit();

                            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_TRACE, ExecutionLogHandler.FUNC_AWS_UPLOAD, "Get-ItemPropertyの出力結果:" + output);

                            process.Close();

                            // プロキシ情報を取得
                            var match3 = System.Text.RegularExpressions.Regex.Match(output, @"ProxyServer\s*:\s*(http://|https://)?([\w\.\-]+):(\d+)");

                            //ProxyServerの情報がある場合
                            if (match3.Success)
                            {
                                // Matches a line such as "ProxyServer : host1:8080", giving
                                // "host1" and 8080.
                                proxy_server = match3.Groups[2].Value;
                                proxy_port = int.Parse(match3.Groups[3].Value);

                                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "方法3で取得したプロキシサーバ:" + proxy_server + "プロキシポート:" + proxy_port);

                                connection_info = TryConnectSFTPServer(proxy_server, proxy_port, UserId, SftpServerEndPoint, auth_method);
                            }
                            break;
                        
                        case 4:
                            //プロキシサーバ、ポートの手打ち情報を使う
                            proxy_server = analysis_access_key.GetProxyServer();
                            proxy_port = analysis_access_key.GetProxyPort();
                            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "方法4で接続確認を行うプロキシサーバ:" + proxy_server + "プロキシポート:" + proxy_port);
                            connection_info = TryConnectSFTPServer(proxy_server, proxy_port, UserId, SftpServerEndPoint, auth_method);
                            break;
                    }

                    //接続が成功 または 最後までトライしてだめだった場合は終了
                    if (connection_info != null)
                    {
                        // Logs which method succeeded before the loop ends.
                        ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_INFO, ExecutionLogHandler.FUNC_AWS_UPLOAD, string.Format("方法{0} で、SFTPサーバに接続しました。", i));
                        break;
                    }
                }

                // Reached with null only after all four methods failed or found nothing.
                if(connection_info == null)
                {
                    //接続に失敗
                    throw new Exception("SFTPサーバへの接続に失敗しました。");
                }
                else
                {
                    //接続テストモードで起動した場合は、ファイル送信には行かず終了
                    if(cnn_test_fg == 1)
                    {
                        // Test mode returns 0 without uploading; returning inside the try also
                        // skips the closing log line.
                        ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_INFO, ExecutionLogHandler.FUNC_AWS_UPLOAD, "接続テストが完了しました。");
                        rtn = 0;
                        return rtn;
                    }

                    //引数で指定したフォルダ配下のファイル情報を取得
                    foreach (string file in Directory.GetFiles(args[0]))
                    {
                        //ファイルをアップロード           
                        var fileName = Path.GetFileName(file);
                        // Each file keeps only its bare name on the server, and subfolders are not
                        // walked. The first failed upload throws, so later files are skipped and
                        // files already sent stay on the server. A missing folder throws
                        // DirectoryNotFoundException, which also gives code 2.
                        if (!S3UploadFile(connection_info, file, fileName))
                        {
                        //ログ記録し、アプリ終了
                        throw new Exception("ファイル(" + fileName + ")のアップロードに失敗しました。");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, at ERROR.
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_ERROR, ExecutionLogHandler.FUNC_AWS_UPLOAD, e.Message);
                rtn = 2;
            }

            //正常終了ログ記録
            ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_INFO, ExecutionLogHandler.FUNC_AWS_UPLOAD, "AWSアップロード処理を終了します。");

            // After the catch rtn is 2; otherwise it is still 0 from its initial value.
            return rtn;
        }


        //SFTPサーバの接続情報取得関数
        public static ConnectionInfo TryConnectSFTPServer(string proxy_server, int proxy_port, string user_id, string sftp_server_end_point, AuthenticationMethod auth_method)
        {
            // Builds the settings, tries them once, and returns them only when the connection
            // succeeded.
            ConnectionInfo conn_info;

            //プロキシ比較
            if (proxy_server == string.Empty)
            {
                //usr_idにアスタリスク直書きは、Sambaでの権限うんぬんで引っかかる。AWS側の情報でOK。
                conn_info = new ConnectionInfo(sftp_server_end_point, user_id, auth_method);

            }
            else
            {
                // The SFTP server is reached on port 22 through an HTTP proxy, with empty proxy
                // credentials.
                conn_info = new ConnectionInfo(sftp_server_end_point, 22, user_id, ProxyTypes.Http, proxy_server, proxy_port, string.Empty, string.Empty, auth_method);
            }

            try
            {
                //接続試行
                using (var conn = new SftpClient(conn_info))
                {
                    // Connect throws on network or authentication failure, and the catch turns
                    // that into null.
                    conn.Connect();

                    var ret_status = conn.IsConnected;

                    // The connection is closed right away; callers get the settings, not the
                    // client, and reconnect later.
                    conn.Disconnect();

                    //接続成功であれば、connに入った値を返す。
                    if (ret_status == true)
                    {
                        return conn_info;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // Each failed method writes an ERROR line, even when a later method succeeds.
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_ERROR, ExecutionLogHandler.FUNC_AWS_UPLOAD, e.Message);
                return null;
            }
        }

        /// <summary>
        /// AWS S3(SFTP)へのファイルアップロード
        /// </summary>
        /// <param name="connection_info">SSH.NET ConnectionInformation</param>
        /// <param name="local_file_name">アップロードする対象のファイル名</param>
        /// <param name="s3_file_name">アップロードする際の、S3のフォルダ配下のファイル名</param>
        /// <returns></returns>
        public static bool S3UploadFile(ConnectionInfo connection_info, string local_file_name, string s3_file_name)
        {
            //SSH.NETで、SFTPクライアント作成。接続テスト通りのシークレットと場所を使うが、こちらは実際に接続に行く。
            try
            {
                // Every call opens its own connection with the settings that passed the earlier
                // connection test.
                using (var client = new SftpClient(connection_info))
                {
                    //AWSに接続を行う。
                    client.Connect();

                    //ローカルファイルを、AWS側のディレクトリにアップロード
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "ローカルファイル(" + local_file_name + ")を、S3にアップロードします。");

                    using (var stream = File.OpenRead(local_file_name))
                    {
                        // The true argument allows overwriting an existing remote file of the same
                        // name; null means no progress callback. The remote name is relative to
                        // the session's starting directory.
                        client.UploadFile(stream, s3_file_name, true, null);
                    }

                    //S3に送信成功することを振込
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_INFO, ExecutionLogHandler.FUNC_AWS_UPLOAD, "ファイル名(" + s3_file_name + ")でアップロードしました。");       

                    client.Disconnect();
                }
            }
            catch (Exception e)
            {
                // Any failure, opening the local file included, is logged and reported as false,
                // which MainProgram turns into an exception.
                ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_ERROR, ExecutionLogHandler.FUNC_AWS_UPLOAD, e.Message);
                return false;
            }

            return true;
        }
    }
}
