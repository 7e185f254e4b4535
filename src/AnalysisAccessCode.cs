/*
 * Reads a text file whose lines are separated by CRLF, decrypts its first line with AES in CBC
 * mode using a key and IV cut from its second line, and keeps the decrypted connection values
 * together with optional proxy settings taken from lines three and four. A caller constructs the
 * object, which starts every field empty or zero, calls AnalysisSecretData once with the file
 * path, and then reads the values through the getters. A getter called before that returns the
 * empty defaults. Any failure is logged and rethrown wrapped in a new exception, and fields
 * assigned before the failure keep their new values.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace iStoLogTransfer
{
    public class AnalysisAccessCode
    {
        private string usr_id;
        private string sftp_server_end_point;
        private string pass_phrase;
        private string private_key;
        private string proxy_server;
        private int    proxy_port;

        public AnalysisAccessCode()
        {
            usr_id = string.Empty;
            sftp_server_end_point = string.Empty;
            pass_phrase = string.Empty;
            private_key = string.Empty;
            proxy_server = string.Empty;
            proxy_port = 0;
        }

        public void AnalysisSecretData(string IioTCode)
        {
            using (var sr = new StreamReader(IioTCode))
            {
                try
                {
                    //ファイルを読み込む
                    var rlt = sr.ReadToEnd();

                    //区切り文字で分ける
                    var list = rlt.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    // Splitting only on CRLF means a file with bare LF line endings yields one
                    // element, so list[1] throws IndexOutOfRangeException, which the catch below
                    // wraps.
                    var fl = list[0]; //ファイル内容
                    var ky = list[1]; //復号化キー

                    // Lines three and four are optional; when absent they stay null and leave
                    // proxy_server empty and proxy_port zero.
                    var ph = list.Length > 2 ? list[2] : null; //プロキシサーバ情報
                    var pp = list.Length > 3 ? list[3] : null; //プロキシポート情報

                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "iiotコードファイルの内容を復号化します。");

                    using (RijndaelManaged rm = new RijndaelManaged())
                    {
                        //パディングなどの調整
                        rm.BlockSize = 128;
                        rm.KeySize = 256;
                        rm.Mode = CipherMode.CBC;
                        rm.Padding = PaddingMode.PKCS7;

                        //キーとIVの設定
                        rm.IV = Encoding.UTF8.GetBytes(ky[3].ToString()
                                    + ky.Substring(99, 3) + ky[87].ToString() + ky[41].ToString() + "IV_SUFFIX_");
                        // The IV above is the character at index 3, the three characters at 99 to
                        // 101, those at 87 and 41, and a 10-character literal, which is 16 bytes,
                        // one AES block, when those characters are single-byte in UTF-8. The key
                        // is a 10-character literal plus 22 characters from index 77, which is 32
                        // bytes for KeySize 256. The second line must be at least 102 characters
                        // long, or Substring throws.
                        rm.Key = Encoding.UTF8.GetBytes("KEY_PREFIX" + ky.Substring(77, 22));

                        //復号化
                        ICryptoTransform decryptor = rm.CreateDecryptor(rm.Key, rm.IV);

                        // Invalid Base64 throws FormatException here, and a wrong key or bad
                        // padding throws CryptographicException while reading; both reach the
                        // catch.
                        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(fl)))
                        {
                            using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                            {
                                using (StreamReader sr2 = new StreamReader(cs))
                                {
                                    //ポート番号、プロキシを除く秘密情報の抜き出し
                                    fl = sr2.ReadToEnd();
                                }
                            }
                        }
                    }

                    //接続シークレットキーを、\rで区切って配列化
                    var key_list = fl.Split(new char[] { '\r' });

                    // The plaintext is split on '\r' alone and must give at least four parts in
                    // this fixed order. Any '\n' after a '\r' stays at the start of the next part.
                    usr_id = key_list[0];               //UserID
                    sftp_server_end_point = key_list[1];//SFTPサーバエンドポイント
                    pass_phrase = key_list[2];          //秘密鍵のパスフレーズ
                    private_key = key_list[3];          //秘密鍵

                    //プロキシ情報の取得
                    if(ph != null)
                    {
                        // Only a third line longer than 12 characters is checked, so a bare
                        // "ProxyServer=" is ignored and leaves proxy_server empty.
                        if(ph.Length > 12)
                        {
                            if (ph.Substring(0, 12) !="ProxyServer=")
                            {
                                throw new Exception("3行目の形式が不正です。'ProxyServer='で始まる必要があります。");
                            }

                            // Everything after the prefix is kept, trimmed, so "ProxyServer= host1
                            // " gives "host1".
                            proxy_server = ph.Substring(12).Trim();

                        }
                    }

                    if (pp != null)
                    {
                        // As with the server line, a fourth line of 10 characters or fewer, such
                        // as a bare "ProxyPort=", is ignored and leaves the port at zero.
                        if(pp.Length > 10)
                        {
                            if(pp.Substring(0, 10) != "ProxyPort=")
                            {
                                throw new Exception("4行目の形式が不正です。'ProxyPort='で始まる必要があります。");
                            }
                            string port_txt = pp.Substring(10).Trim();
                            // Only digits are accepted, so "ProxyPort=8080" gives 8080 and
                            // "ProxyPort=80a" throws. A digit string too large for int makes
                            // int.Parse throw OverflowException, which the catch also wraps.
                            if (port_txt != string.Empty && System.Text.RegularExpressions.Regex.IsMatch(port_txt, @"^\d+$"))
                            {
                                proxy_port = int.Parse(port_txt);
                            }
                            else
                            {
                                throw new Exception("4行目の形式が不正です。'ProxyPort='の後ろには数値が必要です。");
                            }
                        }
                    }
                    return;
                }
                catch (Exception e)
                {
                    ExecutionLogHandler.LogPrint(ExecutionLogHandler.MSG_DEBUG, ExecutionLogHandler.FUNC_AWS_UPLOAD, "復号でエラーが発生しました。" + e.Message);
                    // The new message embeds the whole inner exception text, stack trace included,
                    // and keeps the original as InnerException. MainProgram logs only this
                    // Message.
                    throw new Exception(string.Format("復号でエラーが発生しました。{0}" , e),e);
                }
            }
        }

        /// <summary>
        /// Each getter returns the field as last set by AnalysisSecretData, or its constructor
        /// default.
        /// </summary>
        public string GetPrivateKey()
        {
            return private_key;
        }

        public string GetUsrId()
        {
            return usr_id;
        }

        public string GetSftpServerEndPoint()
        {
            return sftp_server_end_point;
        }

        public string GetPassPhrase()
        {
            return pass_phrase;
        }

        public string GetProxyServer()
        {
            return proxy_server;
        }

        public int GetProxyPort()
        {
            return proxy_port;
        }
    }
}
