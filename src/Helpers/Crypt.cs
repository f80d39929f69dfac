/*
 * Encrypts and decrypts the fields of a saved thread record with AES-128 in CBC mode and stores
 * the ciphertext as Base64. setKey keeps a 16-byte key and a level in static fields shared by
 * every caller. Each enc/dec pair checks that level, so a field is transformed only from its
 * threshold: posts from 1, titles from 2, URLs from 3, folder names from 4, and the read, now and
 * count numbers from 5. Per-thread fields use an IV built from the reversed thread URL, so the
 * matching dec call must be given the same URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace JaneStyleSync2ch.Helpers
{
	class Crypt
	{
		// 0;暗号化しない
		// 1;POST数を暗号化する
		// 2;スレッド名も暗号化する
		// 3;URLも暗号化する
		// 4;フォルダ名も暗号化する
		// 5;リード数も暗号化する

		// XORに使うデフォルトのパターン
		private const int postXorPattern = 0x9A;		// "1001 1010" 
		private const int readXorPattern = 0x71;		// "0111 0001"
		private const int nowXorPattern = 0xD4;			// "1101 0100"
		private const int countXorPattern = 0x2D;		// "0010 1101"

		/// <summary>
		/// Null means no key, and then enc and dec return their input unchanged whatever cryptLevel
		/// says.
		/// </summary>
		private static byte[] keyBytes = null;
		/// <summary>
		/// Compared against per-field thresholds and never range-checked, so any value above 5
		/// behaves like 5.
		/// </summary>
		private static int cryptLevel = 0;
		/// <summary>
		/// Shared IV for URLs and folder names, which have no per-thread value to derive one from.
		/// It stays unmodified because xor is only applied to fresh arrays from genIvBytes.
		/// </summary>
		private static byte[] zeroIv = new byte[16];

		/// <summary>
		/// "Jane Style"形式で暗号化に使われるキーをクリアする。
		/// 以後 crypt.LevelはOffとなる。
		/// </summary>
		public static void removeKey()
		{
			keyBytes = null;
			cryptLevel = 0;
		}

		/// <summary>
		/// "Jane Style"形式で暗号化に使われるキーをセットする。
		/// 以後 Crypt.cryptLevel は keyが空文字でない場合 指定した値となる。
		/// keyが空文字の場合0となる。
		/// </summary>
		/// <param name="key"></param>
		public static void setKey(int level, string key)
		{
			// ""または、null
			if (string.IsNullOrEmpty(key))
			{
				// An empty or null key turns encryption off completely, whatever level was asked
				// for.
				keyBytes = null;
				cryptLevel = 0;
			}
			else
			{
				// 設定
				cryptLevel = level;

				// The key's UTF-8 bytes are cut or zero-padded to exactly 16 bytes, the AES-128
				// key size. For example "abc" gives 3 bytes followed by 13 zeros, and bytes past
				// the 16th are ignored, so keys that share their first 16 bytes act alike.
				byte[] tmp = Encoding.UTF8.GetBytes(key);
				keyBytes = new byte[16];

				int len = tmp.Length;
				if (len > keyBytes.Length)
				{
					len = keyBytes.Length;
				}

				Array.Copy(tmp, keyBytes, len);
			}
		}

		/// <summary>
		/// urlを暗号化
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string encUrl(string url)
		{
			if (cryptLevel >= 3)
			{
				// The URL is reversed before encrypting with the shared IV, and decUrl undoes this
				// in the opposite order by decrypting first and then reversing.
				return enc(reverse(url), zeroIv);
			}
			else
			{
				return url;
			}
		}

		/// <summary>
		/// URLを復号
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string decUrl(string text)
		{
			if (cryptLevel >= 3)
			{
				return reverse(dec(text, zeroIv));
			}
			else
			{
				return text;
			}
		}

		/// <summary>
		/// スレッド名を暗号化
		/// </summary>
		/// <param name="title"></param>
		/// <returns></returns>
		public static string encTitle(string title, string url)
		{
			if (cryptLevel >= 2)
			{
				return enc(title, genIvBytes(reverse(url)));
			}
			else
			{
				return title;
			}
		}

		/// <summary>
		/// スレッド名を復号
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string decTitle(string text, string url)
		{
			if (cryptLevel >= 2)
			{
				return dec(text, genIvBytes(reverse(url)));
			}
			else
			{
				return text;
			}
		}

		/// <summary>
		/// フォルダ名を暗号化
		/// </summary>
		/// <param name="folderName"></param>
		/// <returns></returns>
		public static string encFolder(string folderName)
		{
			if (cryptLevel >= 4)
			{
				return enc(folderName, zeroIv);
			}
			else
			{
				return folderName;
			}
		}

		/// <summary>
		/// フォルダ名を復号
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string decFolder(string text)
		{
			if (cryptLevel >= 4)
			{
				return dec(text, zeroIv);
			}
			else
			{
				return text;
			}
		}

		/// <summary>
		/// リード数を暗号化する
		/// </summary>
		/// <param name="readNum"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string encRead(int readNum, string url)
		{
			if (cryptLevel >= 5)
			{
				// The URL-derived IV is XORed with a byte kept for this field, so the read, now
				// and count values of one thread are encrypted under different IVs. The matching
				// dec method must use the same pattern.
				return enc(readNum.ToString(), xor(genIvBytes(reverse(url)), readXorPattern));
			}
			else
			{
				return readNum.ToString();
			}
		}

		/// <summary>
		/// リード数を復号
		/// </summary>
		/// <param name="text"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string decRead(string text, string url)
		{
			if (cryptLevel >= 5)
			{
				return dec(text, xor(genIvBytes(reverse(url)), readXorPattern));
			}
			else
			{
				return text;
			}
		}

		/// <summary>
		/// n既読数を暗号化する
		/// </summary>
		/// <param name="now"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string encNow(int now, string url)
		{
			if (cryptLevel >= 5)
			{
				return enc(now.ToString(), xor(genIvBytes(reverse(url)), nowXorPattern));
			}
			else
			{
				return now.ToString();
			}
		}

		/// <summary>
		/// n既読数を復号
		/// </summary>
		/// <param name="text"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string decNow(string text, string url)
		{
			if (cryptLevel >= 5)
			{
				return dec(text, xor(genIvBytes(reverse(url)), nowXorPattern));
			}
			else
			{
				return text;
			}
		}

		/// <summary>
		/// 既読数を暗号化する
		/// </summary>
		/// <param name="count"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string encCount(int count, string url)
		{
			if (cryptLevel >= 5)
			{
				return enc(count.ToString(), xor(genIvBytes(reverse(url)), countXorPattern));
			}
			else
			{
				return count.ToString();
			}
		}

		/// <summary>
		/// 既読数を復号
		/// </summary>
		/// <param name="text"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string decCount(string text, string url)
		{
			if (cryptLevel >= 5)
			{
				return dec(text, xor(genIvBytes(reverse(url)), countXorPattern));
			}
			else
			{
				return text;
			}
		}

		/// <summary>
		/// POST数を暗号化する
		/// </summary>
		/// <param name="posts"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static string encPosts(List<int> posts, string url)
		{
			// A null list gives an empty string, and an empty list also joins to an empty string.
			if (posts == null)
			{
				return "";
			}
			else
			{
				var arr = new List<string>();
				var ivBytes = xor(genIvBytes(reverse(url)), postXorPattern);
				foreach (var post in posts)
				{
					// Unlike the other fields this is encrypted from level 1. Each number is
					// encrypted on its own and the results are joined with commas; Base64 output
					// has no commas, so decPosts can split on them without cutting a value.
					arr.Add((cryptLevel > 0) ? enc("" + post, ivBytes) : "" + post);
				}

				return string.Join(",", arr);
			}
		}

		/// <summary>
		/// POST数を復号する
		/// </summary>
		/// <param name="postsStr"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public static IEnumerable<int> decPosts(string postsStr, string url)
		{
			if (postsStr == null)
			{
				return Enumerable.Empty<int>();
			}
			else
			{
				var arr = postsStr.Split(',');
				var res = new List<int>();
				var ivBytes = xor(genIvBytes(reverse(url)), postXorPattern);

				foreach (var str in arr)
				{
					var str2 = str;
					if (cryptLevel > 0)
					{
						str2 = dec(str, ivBytes);
					}

					int num;
					// Entries that fail to parse are dropped without notice, so the result may be
					// shorter than the stored list. This covers the single empty entry from
					// splitting an empty string, and text that dec returned undecrypted.
					if (int.TryParse(str2, out num))
					{
						res.Add(num);
					}
				}

				return res;
			}
		}

		// 各バイトとpatternのxorを取る
		private static byte[] xor(byte[] bytes, byte pattern)
		{
			// Changes the given array in place and returns it. Callers pass fresh arrays from
			// genIvBytes, so no shared IV is altered.
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = (byte)(bytes[i] ^ pattern);
			}

			return bytes;
		}

		private static byte[] genIvBytes(string str)
		{
			// Uses the same cut-or-zero-pad rule as the key in setKey, giving the 16 bytes a CBC
			// IV needs.
			byte[] tmp = Encoding.UTF8.GetBytes(str);
			byte[] ivBytes = new byte[16];

			int len = tmp.Length;
			if (len > ivBytes.Length)
			{
				len = ivBytes.Length;
			}

			Array.Copy(tmp, ivBytes, len);

			return ivBytes;
		}

		private static string reverse(string str)
		{
			if (str == null) { return str; }

			var builder = new StringBuilder();
			for (int i = str.Length - 1; i >= 0; i--)
			{
				builder.Append(str[i]);
			}

			return builder.ToString();
		}

		public static string dec(string textToDecrypt, byte[] ivBytes)
		{
			// Each failure path returns a value instead of throwing. Null gives an empty string; a
			// missing key, non-Base64 text or a failed decryption gives the input back.
			if (textToDecrypt == null)
			{
				return "";
			}
			else if (keyBytes == null)
			{
				return textToDecrypt;
			}
			else
			{
				AesCryptoServiceProvider aes = new AesCryptoServiceProvider();

				// AES :: CBC 128
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				// The key and every IV passed in are 16 bytes, matching these 128-bit sizes.
				aes.KeySize = 128;
				aes.BlockSize = 128;
				aes.IV = ivBytes;
				aes.Key = keyBytes;

				//復号化するデータをBase64デコード
				//DecodeErrorが発生する場合、Base64でエンコードされていない
				byte[] decryptBa;
				try
				{
					decryptBa = System.Convert.FromBase64String(textToDecrypt);
				}
				catch (FormatException)
				{
					// ROMの場合における、いわゆる「Base64 DecodeError」
					return textToDecrypt;
				}

				byte[] resultBa;
				try
				{
					//Base64デコードしたデータを復号化
					resultBa = aes.CreateDecryptor().TransformFinalBlock(
						decryptBa, 0, decryptBa.Length);
					return System.Text.Encoding.UTF8.GetString(resultBa);
				}
				catch
				{
					// ignore
				}

				return textToDecrypt;
			}
		}

		public static string enc(string textToEncrypt, byte[] ivBytes)
		{
			if (textToEncrypt == null)
			{
				return "";
			}
			else if (keyBytes == null)
			{
				return textToEncrypt;
			}
			else
			{
				// There is no fallback here: unlike dec, exceptions from the provider reach the
				// caller.
				AesCryptoServiceProvider aes = new AesCryptoServiceProvider();

				// AES :: CBC 128
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				aes.KeySize = 128;
				aes.BlockSize = 128;
				aes.IV = ivBytes;
				aes.Key = keyBytes;

				//文字列をByte型配列に変換
				byte[] strBa = System.Text.Encoding.UTF8.GetBytes(textToEncrypt);

				//Byte型配列を暗号化
				byte[] encryptBa = aes.CreateEncryptor().TransformFinalBlock(
					strBa, 0, strBa.Length);

				//暗号化したものをBase64でエンコードする
				//EncodeとDecodeは、対。
				return System.Convert.ToBase64String(encryptBa);
			}
		}
	}
}
