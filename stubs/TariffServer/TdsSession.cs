// Stand-in for the tariff database server (SQL Server), which can't be had here: one client
// connection speaking enough TDS 7.4 (MS-TDS) for System.Data.SqlClient.
namespace BelneLia.TariffDbServer
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;

	/// <summary>Serves one connection: PRELOGIN, LOGIN7, SQLBatch, RPC sp_executesql and ATTENTION.</summary>
	internal class TdsSession
	{
		#region Constants
		private const byte PKT_BATCH = 1, PKT_RPC = 3, PKT_ATTENTION = 6, PKT_LOGIN7 = 16, PKT_PRELOGIN = 18;
		private const byte TOKEN_DONE = 0xFD, TOKEN_DONEPROC = 0xFE, TOKEN_DONEINPROC = 0xFF;
		private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
		private const int PACKET_SIZE = 4096;
		/// <summary>
		/// PRELOGIN reply: option table (VERSION, ENCRYPTION, INSTOPT, MARS: token, offset, length),
		/// terminator, then version 15.0.2000, encryption 2 (not supported), no instance, no MARS.
		/// </summary>
		private static readonly byte[] s_aPreLogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };
		/// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive flags, sort id 52.</summary>
		private static readonly byte[] s_aCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly Encoding s_oAnsi = Encoding.GetEncoding(1252);
		private static readonly DateTime s_dtBase = new DateTime(1900, 1, 1);
		#endregion

		private readonly TcpClient m_oClient;
		private readonly NetworkStream m_oStream;
		private readonly BinaryReader m_oReader;
		private readonly TariffTables m_oTables;
		private byte m_nPacketID;

		/// <summary>Takes the accepted client and the tables it works on.</summary>
		public TdsSession(TcpClient oClient, TariffTables oTables)
		{
			m_oClient = oClient;
			m_oStream = oClient.GetStream();
			m_oReader = new BinaryReader(m_oStream);
			m_oTables = oTables;
		}

		/// <summary>
		/// Answers messages until the client goes away or the server stops. Requests are answered in
		/// full before the next is read, so an ATTENTION has nothing left to cancel and is only
		/// acknowledged; a RESETCONNECTION flag needs nothing, as no session state is kept.
		/// </summary>
		public void Run()
		{
			try
			{
				byte nType;
				byte[] aMessage;
				while ((aMessage = ReadMessage(out nType)) != null)
				{
					switch (nType)
					{
						case PKT_PRELOGIN:
							Send(w => w.Write(s_aPreLogin));
							break;
						case PKT_LOGIN7:
							Send(WriteLoginAck);
							break;
						case PKT_BATCH:
						case PKT_RPC:
							Send(w => Respond(w, aMessage, nType == PKT_RPC));
							break;
						default:
							Send(w => WriteDone(w, TOKEN_DONE, nType == PKT_ATTENTION ? DONE_ATTN : (ushort)0, 0, 0));
							break;
					}
				}
			}
			catch (Exception)
			{
				// The client went away, the server stopped or a message was not understood: end the connection.
			}
			finally
			{
				m_oClient.Close();
			}
		}

		#region Packets
		/// <summary>Reads packets up to END OF MESSAGE and returns their joined payload, or null at the end of the stream.</summary>
		private byte[] ReadMessage(out byte nType)
		{
			MemoryStream oPayload = new MemoryStream();
			byte[] aHeader;
			nType = 0;
			while ((aHeader = m_oReader.ReadBytes(8)).Length == 8)
			{
				nType = aHeader[0];
				byte[] aBody = m_oReader.ReadBytes(((aHeader[2] << 8) | aHeader[3]) - 8);
				oPayload.Write(aBody, 0, aBody.Length);
				if ((aHeader[1] & 0x01) != 0)
				{
					return oPayload.ToArray();
				}
			}
			return null;
		}

		/// <summary>Builds a reply with the token writer and sends it as tabular result packets of at most PACKET_SIZE bytes.</summary>
		private void Send(Action<BinaryWriter> oWrite)
		{
			MemoryStream oOut = new MemoryStream();
			BinaryWriter oWriter = new BinaryWriter(oOut);
			oWrite(oWriter);
			oWriter.Flush();
			byte[] aPayload = oOut.ToArray();
			int nOffset = 0;
			do
			{
				int nChunk = Math.Min(PACKET_SIZE - 8, aPayload.Length - nOffset);
				byte[] aPacket = new byte[nChunk + 8];
				aPacket[0] = 4;
				aPacket[1] = (byte)(nOffset + nChunk == aPayload.Length ? 1 : 0);
				aPacket[2] = (byte)(aPacket.Length >> 8);
				aPacket[3] = (byte)aPacket.Length;
				aPacket[5] = 51;
				aPacket[6] = ++m_nPacketID;
				Buffer.BlockCopy(aPayload, nOffset, aPacket, 8, nChunk);
				m_oStream.Write(aPacket, 0, aPacket.Length);
				nOffset += nChunk;
			}
			while (nOffset < aPayload.Length);
		}
		#endregion

		#region Requests
		/// <summary>LOGIN7 reply: ENVCHANGE database, collation and packet size, LOGINACK (TDS 7.4), DONE.</summary>
		private static void WriteLoginAck(BinaryWriter w)
		{
			WriteEnvChange(w, 1, "tariff", "master");
			w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
			w.Write(s_aCollation);
			w.Write((byte)0);
			WriteEnvChange(w, 4, PACKET_SIZE.ToString(), PACKET_SIZE.ToString());
			string sProgram = "Microsoft SQL Server";
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + sProgram.Length * 2 + 4));
			w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
			WriteBVarChar(w, sProgram);
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			WriteDone(w, TOKEN_DONE, 0, 0, 0);
		}

		/// <summary>
		/// Reads an RPC after ALL_HEADERS: only sp_executesql (ProcID 10), whose parameters are @stmt,
		/// the declaration, then the values. Returns @stmt and puts the values (name, value) in aParams.
		/// </summary>
		private static string ReadRpc(BinaryReader oReader, List<KeyValuePair<string, object>> aParams)
		{
			if (oReader.ReadUInt16() != 0xFFFF || oReader.ReadUInt16() != 10)
			{
				throw new TariffSqlException(2812, "Only sp_executesql is supported.");
			}
			oReader.ReadUInt16();
			while (oReader.BaseStream.Position < oReader.BaseStream.Length)
			{
				string sName = new string(oReader.ReadChars(oReader.ReadByte()));
				oReader.ReadByte();
				aParams.Add(new KeyValuePair<string, object>(sName, ReadValue(oReader)));
			}
			string sStatement = aParams.Count > 0 ? aParams[0].Value as string : null;
			aParams.RemoveRange(0, Math.Min(2, aParams.Count));
			return sStatement ?? "";
		}

		/// <summary>Reads one parameter's TYPE_INFO and value (the types SqlClient sends for the library).</summary>
		private static object ReadValue(BinaryReader oReader)
		{
			byte nType = oReader.ReadByte();
			switch (nType)
			{
				case 0x26: // INTN (Int, BigInt)
				case 0x6D: // FLTN (Float)
				case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 seconds since midnight
					oReader.ReadByte();
					byte[] aValue = oReader.ReadBytes(oReader.ReadByte());
					if (aValue.Length == 0)
					{
						return DBNull.Value;
					}
					if (nType == 0x6F)
					{
						return s_dtBase.AddDays(BitConverter.ToInt32(aValue, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(aValue, 4) * 10000000.0 / 300));
					}
					return nType == 0x6D ? BitConverter.ToDouble(aValue, 0) : aValue.Length == 8 ? BitConverter.ToInt64(aValue, 0) : (object)BitConverter.ToInt32(aValue, 0);
				case 0x28: // DATE: days since 0001-01-01 in 3 bytes, no time of day
					aValue = oReader.ReadBytes(oReader.ReadByte());
					return aValue.Length == 0 ? (object)DBNull.Value : DateTime.MinValue.AddDays(aValue[0] | aValue[1] << 8 | aValue[2] << 16);
				case 0xA7: // BIGVARCHAR
				case 0xE7: // NVARCHAR
					// Max length 0xFFFF is PLP (MAX): an 8-byte total length (all ones for NULL), then chunks
					// up to a zero-length one. Otherwise a 2-byte length (0xFFFF for NULL) and the bytes.
					bool bPlp = oReader.ReadUInt16() == 0xFFFF;
					oReader.ReadBytes(5);
					long nLength = bPlp ? (long)oReader.ReadUInt64() : oReader.ReadUInt16();
					if (nLength == (bPlp ? -1 : 0xFFFF))
					{
						return DBNull.Value;
					}
					MemoryStream oData = new MemoryStream();
					for (int nChunk = bPlp ? oReader.ReadInt32() : (int)nLength; nChunk > 0; nChunk = bPlp ? oReader.ReadInt32() : 0)
					{
						oData.Write(oReader.ReadBytes(nChunk), 0, nChunk);
					}
					aValue = oData.ToArray();
					return (nType == 0xE7 ? Encoding.Unicode : s_oAnsi).GetString(aValue);
				default:
					throw new TariffSqlException(8016, "Parameter type 0x" + nType.ToString("X2") + " is not supported.");
			}
		}

		/// <summary>
		/// Runs the statement of a SQLBatch or RPC and writes the reply: rows if it selects, then DONE
		/// with the count (batch) or DONEINPROC, RETURNSTATUS and DONEPROC (RPC); or ERROR and DONE.
		/// </summary>
		private void Respond(BinaryWriter w, byte[] aMessage, bool bRpc)
		{
			int nHeaders = BitConverter.ToInt32(aMessage, 0);
			List<KeyValuePair<string, object>> aParams = new List<KeyValuePair<string, object>>();
			TariffTable oResult;
			try
			{
				BinaryReader oReader = new BinaryReader(new MemoryStream(aMessage, nHeaders, aMessage.Length - nHeaders), Encoding.Unicode);
				oResult = m_oTables.Execute(bRpc ? ReadRpc(oReader, aParams) : Encoding.Unicode.GetString(aMessage, nHeaders, aMessage.Length - nHeaders), aParams);
			}
			catch (TariffSqlException oError)
			{
				WriteError(w, oError, bRpc ? TOKEN_DONEPROC : TOKEN_DONE);
				return;
			}
			if (oResult.Columns != null)
			{
				WriteRows(w, oResult);
			}
			WriteDone(w, bRpc ? TOKEN_DONEINPROC : TOKEN_DONE, (ushort)(DONE_COUNT | (bRpc ? DONE_MORE : 0)), oResult.CurCmd, oResult.Count);
			if (bRpc)
			{
				w.Write((byte)0x79);
				w.Write(0);
				WriteDone(w, TOKEN_DONEPROC, 0, 0xE0, 0);
			}
		}
		#endregion

		#region Tokens
		/// <summary>COLMETADATA, then a ROW token a row: NVARCHAR (length in bytes), INTN, FLTN, DATETIMN; INT4 for the identity.</summary>
		private static void WriteRows(BinaryWriter w, TariffTable oResult)
		{
			w.Write((byte)0x81);
			w.Write((ushort)oResult.Columns.Count);
			foreach (TariffColumn oColumn in oResult.Columns)
			{
				w.Write(0);
				w.Write((ushort)(oColumn.Identity ? 0x10 : 0x09));
				switch (oColumn.Type)
				{
					case ColumnType.NVarChar: w.Write(new byte[] { 0xE7, 0x40, 0x1F }); w.Write(s_aCollation); break;
					// SqlClient reads a column that is not nullable as fixed length, so the (NOT NULL)
					// identity goes as INT4, as SQL Server sends it.
					case ColumnType.Int: w.Write(oColumn.Identity ? new byte[] { 0x38 } : new byte[] { 0x26, 4 }); break;
					case ColumnType.Float: w.Write(new byte[] { 0x6D, 8 }); break;
					default: w.Write(new byte[] { 0x6F, 8 }); break;
				}
				WriteBVarChar(w, oColumn.Name);
			}
			foreach (object[] oRow in oResult.Rows)
			{
				w.Write((byte)0xD1);
				for (int nColumn = 0; nColumn < oRow.Length; nColumn++)
				{
					TariffColumn oColumn = oResult.Columns[nColumn];
					object oValue = oRow[nColumn];
					if (oColumn.Type == ColumnType.NVarChar)
					{
						byte[] aText = Encoding.Unicode.GetBytes(oValue as string ?? "");
						w.Write(oValue is DBNull ? (ushort)0xFFFF : (ushort)aText.Length);
						w.Write(aText);
					}
					else if (oValue is DBNull)
					{
						w.Write((byte)0);
					}
					else if (oColumn.Type == ColumnType.Int)
					{
						if (!oColumn.Identity)
						{
							w.Write((byte)4);
						}
						w.Write((int)oValue);
					}
					else if (oColumn.Type == ColumnType.Float)
					{
						w.Write((byte)8);
						w.Write((double)oValue);
					}
					else
					{
						DateTime dtValue = (DateTime)oValue;
						w.Write((byte)8);
						w.Write((dtValue.Date - s_dtBase).Days);
						w.Write((uint)Math.Round(dtValue.TimeOfDay.Ticks * 300.0 / 10000000));
					}
				}
			}
		}

		/// <summary>ERROR (class 16), then the closing DONE token with DONE_ERROR.</summary>
		private static void WriteError(BinaryWriter w, TariffSqlException oError, byte nDoneToken)
		{
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + oError.Message.Length * 2 + 1 + 12 + 1 + 4));
			w.Write(oError.Number);
			w.Write(new byte[] { 1, 16 });
			w.Write((ushort)oError.Message.Length);
			w.Write(Encoding.Unicode.GetBytes(oError.Message));
			WriteBVarChar(w, "TARIFF");
			WriteBVarChar(w, "");
			w.Write(1);
			WriteDone(w, nDoneToken, DONE_ERROR, 0, 0);
		}

		/// <summary>DONE, DONEPROC or DONEINPROC: status, CurCmd, 8-byte row count.</summary>
		private static void WriteDone(BinaryWriter w, byte nToken, ushort nStatus, ushort nCurCmd, long nCount)
		{
			w.Write(nToken);
			w.Write(nStatus);
			w.Write(nCurCmd);
			w.Write(nCount);
		}

		/// <summary>ENVCHANGE with text values.</summary>
		private static void WriteEnvChange(BinaryWriter w, byte nType, string sNew, string sOld)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(3 + (sNew.Length + sOld.Length) * 2));
			w.Write(nType);
			WriteBVarChar(w, sNew);
			WriteBVarChar(w, sOld);
		}

		/// <summary>B_VARCHAR: length in characters (one byte), then UTF-16 text.</summary>
		private static void WriteBVarChar(BinaryWriter w, string sText)
		{
			w.Write((byte)sText.Length);
			w.Write(Encoding.Unicode.GetBytes(sText));
		}
		#endregion
	}
}
