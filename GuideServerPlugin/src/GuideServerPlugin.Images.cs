/*
 * Builds the images and raw files that the guide pages ask for, and relays record requests to a
 * unit. DoImage reads "key=value" pairs from the query and picks an image: to-do bitmaps held in
 * memory, recolored masks, or embedded resources it draws onto. It hands the bitmap to
 * WiRNSMain.BuildBitmap for its bytes. SendFile streams a file under aPath to a socket behind a
 * fixed HTTP header. GetScreenShot saves a unit's screenshot as aPath\IP.bmp, and a JPEG if asked.
 * DoSlotRecord takes the slot a form posts and sends it to the chosen unit through WiRNSMain.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;
using System.Web;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;

namespace WiRNS
{
  public partial class GuideServerPlugin
  {		
    public static byte[] DoImage(string requestValues)
		{
			// With no query the defaults give a red single button; color is the only value that is
			// URL-decoded.
			string color = "red";
			string type = "single";
			string manual = "";
			string open = "";
			string padded = "";

			if (requestValues != null)
			{
				string[] requestValues1 = requestValues.Split(new char[] { '&' });
				foreach (string tempValue in requestValues1)
				{
					string[] temp = tempValue.Split(new char[] { '=' });
					// A token without '=' splits to one element, so a matched key with no value
					// throws here, before the try below, and the exception leaves DoImage.
					switch (temp[0])
					{
						case "color":
							color = HttpUtility.UrlDecode(temp[1]);
							break;
						case "type":
							type = temp[1];
							break;
						case "manual":
							// The dot is added here so manual=x selects the resource
							// "GuideServerPlugin.References.single.x.png" in the single/double
							// case.
							manual = "." + temp[1];
							break;
						case "open":
							open = temp[1];
							break;
						case "padded":
							padded = temp[1];
							break;
					}
				}
			}

      byte[] data = new byte[0];

				/*
				 * These are the possibilities:
				 * type=record:		This renders a single record button that has already been created, and is colored red, yellow, green, or gray.
				 * type=single:		Render the Single button
				 * type=single&manual:	This renders a single button that is manually recording.
				 * type=single&open:	This renders a single button that is a result of the user hitting the final single commit key, and is an Open Slot.
				 * type=single&padded:	This renders a single button that is also an Open Show.
				 * type=double:		This renders the Double button
				 * type=double&manual:	This renders a double button that is manually recording
				 * type=double&open:	This renders a double button that is a result of the user hitting the final single commit key, and is an Open Slot.
				 * type=double&padded:	This renders a double button that is also an Open Show.
				 * type=theme:		This renders a theme button
				 * type=zone:		This renders a zone and network icon, which shows network for a given zone.
				 * type=status:		This renders the RDDNS status button
				 */

        string resource = "GuideServerPlugin.References." + color + "." + type + ".gif";

        // Image Button
        try
				{
					// Without CustomToDo a record request falls to the default case. It reads the
					// embedded gif named by resource, which was built while type was still
					// "record", e.g. "GuideServerPlugin.References.red.record.gif".
					if ((type == "record") && (!WiRNSMain.CustomToDo))
						type = "default";
					switch (type)
					{
						case "record":
              data = (byte[])(WiRNSMain.TodoBitmaps[color]);
							break;
						case "strike":				    
							// The "default" to-do bitmap is used as a mask and recolored, with '#'
							// put in front of color here, unlike the other BuildBitmap calls.
							Stream streamStrike = new MemoryStream((byte[])(WiRNSMain.TodoBitmaps["default"]));
							Bitmap maskStrike = new System.Drawing.Bitmap(streamStrike);
              data = WiRNSMain.BuildBitmap(maskStrike, "#" + color);							
							maskStrike.Dispose();
							break;
						case "single":
						case "double":
              resource = "GuideServerPlugin.References.single" + manual + ".png";
              Bitmap single = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource));
              Graphics g1 = Graphics.FromImage(single);
              
							// A plain button is 9 rows tall; the padded branch below raises this
							// to 15 so the double case slices the right height.
							int height = 9;
							if (open == "open")
							{
                // The star is drawn at (12,2) on top of the button before any padding or slicing,
                // so it appears in both single and double output.
                Bitmap star = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource = "GuideServerPlugin.References.open.png"));
								g1.DrawImage(star, 12, 2);
                star.Dispose();
							}

							if (padded == "padded")
							{
								// We need to draw this at 28x15, because the 
								// image rendered in this oddball way is 28x15
								Bitmap single28 = new Bitmap(28, 15);
                Graphics singlegraphic = Graphics.FromImage(single28);
                // The 28x15 canvas is filled with the button's top-left pixel colour. The 9-row
                // button goes at y=3, leaving rows 0-2 and 12-14 as background, and the 9x2
                // padding mark sits at (10,13).
                singlegraphic.Clear(single.GetPixel(0, 0));
                ImageAttributes imageAttr = new ImageAttributes();
                singlegraphic.DrawImageUnscaledAndClipped(single, new Rectangle(0, 3, 28, 9));
                                
								Bitmap padding = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource ="GuideServerPlugin.References.padded.png"));
								singlegraphic.DrawImageUnscaledAndClipped(padding, new Rectangle(10, 13, 9, 2));
								padding.Dispose();
								single.Dispose();
								// single now refers to the padded 28x15 copy, so both the double
								// slicing and the single BuildBitmap use the padded image.
								single = new Bitmap(single28);
								single28.Dispose();
								height = 15;
							}

							if (type == "double")
							{
								Bitmap bmp = new Bitmap(28, height);
								Graphics g2 = Graphics.FromImage(bmp);

								ImageAttributes ima = new ImageAttributes();

								// The double button joins two 14-pixel slices: source columns 4-17
								// fill x 0-13, and columns 11-24 fill x 14-27, giving a
								// 28-pixel-wide image.
								g2.DrawImage(single, new Rectangle(0, 0, 14, height), 4, 0, 14, height, GraphicsUnit.Pixel, ima);
								g2.DrawImage(single, new Rectangle(14, 0, 14, height), 11, 0, 14, height, GraphicsUnit.Pixel, ima);

								data = WiRNSMain.BuildBitmap(bmp, color);
								bmp.Dispose();
							}
							else
							{
								data = WiRNSMain.BuildBitmap(single, color);
							}
							
							single.Dispose();
							break;
						case "theme":
						case "zone":					
							// Theme and zone load a png named only by type; color is applied by
							// BuildBitmap rather than by choosing a resource.
							resource = "GuideServerPlugin.References." + type + ".png";
							Bitmap themezone = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource));
              data = WiRNSMain.BuildBitmap(themezone, color);               
							themezone.Dispose();
							break;
						case "status":
							string currentStatus = "down";
							// This fixed ISN is used unless a unit has an isn longer than 15
							// characters, in which case the first such unit in list order is used.
							string rddns = "00004-12345-12345";

							for (int i = 0; i < WiRNSMain.replays.Count; i++)
							{
								WiRNS.Replay.ReplayType r = (WiRNS.Replay.ReplayType)WiRNSMain.replays.GetByIndex(i);
								if (r.isn.Length > 15)
								{
									rddns = r.isn;
									break;
								}
							}
              

                try
                {                  
									// Any non-null address within the 10-second timeout counts as
									// up. The status fields are written only when the lookup
									// returns; an exception leaves currentStatus "down" and is
									// just logged.
									string ip = Replay.RDDNS.RDDNSLookup2(rddns, true, WiRNSMain.config.rddns_production, 10000);
									if (ip != null)
										currentStatus = "up";

                  WiRNSMain.lastRDDNSstatus = WiRNSMain.UnixTime(DateTime.Now);
                  WiRNSMain.currentRDDNSStatus = currentStatus;
                }
                catch (Exception e)
                {
                  WiRNSMain.DebugLogger.Log("RDDNS Exception: " + e.ToString());
                }


							// The nested call goes to the default case and reads the embedded gif
							// "GuideServerPlugin.References.thumbs.up.gif" or
							// "...thumbs.down.gif"; the timestamp is then set again whether or not
							// the lookup succeeded.
							data = DoImage("color=thumbs&type=" + currentStatus);							
							WiRNSMain.lastRDDNSstatus = WiRNSMain.UnixTime(DateTime.Now);
							break;
						default:
							BinaryReader reader = new BinaryReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource));
							// At most 8192 bytes of the resource are returned.
							data = reader.ReadBytes(8192);
							reader.Close();
							break;
					}
				}
				catch (Exception e)
				{
					// Errors inside the switch are logged, and data keeps its last value, which is
					// the empty array if nothing was assigned.
					WiRNSMain.DebugLogger.Log(" DoImage(): " + e.ToString());
				}
				return data;
		}
    
    private void SendFile(string name, long Offset, Socket l_handler, bool http11)
		{
			try
			{
				http11 = false;
				bool first = true;

				// Both paths are made absolute, so a name containing ".." that resolves outside
				// aPath fails the prefix check. The FileNotFoundException is caught below and
				// logged.
				string basePath = Path.GetFullPath(WiRNSMain.aPath + "\\");
				string filename = Path.GetFullPath(WiRNSMain.aPath + "\\" + name);
				if (!filename.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
					throw new FileNotFoundException("File not found.", name);
				
				FileStream f = new FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);

				// Offset lets the caller start part way into the file; reading begins there.
				f.Position = Offset;
			
				byte[] Bytes = new byte[32467];
				string ctStr = "text/plain";
				// The content type comes only from the extension: bmp, jpg, or text/plain for
				// anything else.
				if (name.ToLower().EndsWith("bmp"))
					ctStr = "image/x-xbitmap";
				else if (name.ToLower().EndsWith("jpg"))
					ctStr = "image/jpeg";

				byte[] b1 = new byte[0];
				byte[] endFile = System.Text.Encoding.ASCII.GetBytes("\r\n0\r\n\r\n");
				byte[] chunkFooter = System.Text.Encoding.ASCII.GetBytes("\r\n");
				Encoding encodeString = Encoding.Default;

				byte[] head = encodeString.GetBytes(
				String.Concat(
				"HTTP/1.1 200 OK\r\n",
				"Date: Sun, 04 Jan 1970 12:00:23 GMT\r\n",
				WiRNSMain.XUserAgent,
				"Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n",
				"Transfer-Encoding: chunked\r\n",
				"Content-Type: ",
				ctStr,
				"\r\n",
				"Expires: Sun, 04 Jan 1970 12:00:23 GMT\r\n",
				"Last-Modified: Sun, 04 Jan 1970 12:00:23 GMT\r\n",
				"Cache-Control: no-cache\r\n",
				"Pragma: no-cache\r\n",
				"\r\n"
				));

				// http11 is false at this point, so this header, without Transfer-Encoding,
				// replaces the chunked one.
				if (!http11)
				{
          Encoding encodeOne = Encoding.Default;
					head = encodeOne.GetBytes(
					String.Concat("HTTP/1.1 200 OK\r\n",
					"Date: Sun, 04 Jan 1970 12:00:23 GMT\r\n",
					WiRNSMain.XUserAgent,
					"Server: Unknown/0.0 UPnP/1.0 Virata-EmWeb/R6_0_1\r\n",
					"Content-Type: ",
					ctStr,
					"\r\n",
					"Expires: Sun, 04 Jan 1970 12:00:23 GMT\r\n",
					"Last-Modified: Sun, 04 Jan 1970 12:00:23 GMT\r\n",
					"Cache-Control: no-cache\r\n",
					"Pragma: no-cache\r\n",
					"\r\n"
					));
				}

				// head string
				byte[] body = new byte[head.Length];
				Array.Copy(head, body, head.Length);				
				byte[] b3 = new byte[0];
				
				// Each Send may block for up to 15 seconds before the socket raises an error.
				l_handler.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 15000);

				while (true)
				{
					b3 = new byte[0];
					// Each pass reads up to 32467 bytes; a return of 0 ends the loop with b3 still
					// the empty array from the line above.
					int count = f.Read(Bytes, 0, Bytes.Length);
					if (count <= 0)
					{
						break;
					}

					// In chunked mode every chunk after the first starts with CRLF, which ends the
					// previous chunk's data.
					if (!first)
					{
						if (http11)
						{
							body = new byte[chunkFooter.Length];
							Array.Copy(chunkFooter, body, chunkFooter.Length);
						}
					}

					b3 = GrowArray(b3, count);
					Array.Copy(Bytes, 0, b3, b3.Length - count, count);

					if (http11)
					{
						int totalCount = b3.Length;
						// The chunk size is written as eight lowercase hex digits and CRLF; a full
						// 32467-byte block gives "00007ed3\r\n".
						b1 = System.Text.Encoding.Default.GetBytes(getPaddedHex(totalCount).ToLower() + "\r\n");
						body = GrowArray(body, b1.Length);
						Array.Copy(b1, 0, body, body.Length - b1.Length, b1.Length);
					}

					body = GrowArray(body, b3.Length);
					Array.Copy(b3, 0, body, body.Length - b3.Length, b3.Length);
					first = false;				
					// The first send carries the header together with the first block; body is
					// then emptied so later blocks go out alone.
					l_handler.Send(body, body.Length, SocketFlags.None);
					body = new byte[0];
				}

				f.Flush();
				f.Close();
				f.Dispose();

				// Chunked mode ends with "\r\n0\r\n\r\n", closing the last chunk and marking the
				// end. Otherwise b3 is empty here, so no file data is added.
				if (http11)
				{

					body = GrowArray(body, endFile.Length);
					Array.Copy(endFile, 0, body, body.Length - endFile.Length, endFile.Length);
				}
				else
				{
					body = GrowArray(body, b3.Length);
					Array.Copy(b3, 0, body, body.Length - b3.Length, b3.Length);
				}

				l_handler.Send(body, body.Length, SocketFlags.None);
			}
			catch (SocketException)
			{
				// do nuthin'
			}
			catch (Exception e)
			{
				// Socket errors end the transfer without a log entry; any other error, including a
				// path outside aPath, logs only its message.
				WiRNSMain.DebugLogger.Log("Send: " + e.Message);
			}
		}
	
    private void GetScreenShot(string ReplayIP, bool doJpeg, bool http11)
		{
			// Both files are named after the unit's IP under aPath, so a second request for the
			// same unit overwrites the first.
			string strBMP = WiRNSMain.aPath + Path.DirectorySeparatorChar + ReplayIP + ".bmp";
			string strJPG = WiRNSMain.aPath + Path.DirectorySeparatorChar + ReplayIP + ".jpg";

			// Any failure to delete the old bitmap is ignored, and the file is then opened with
			// OpenOrCreate either way.
			WiRNSMain.CheckFileInUse(strBMP);
			try
			{
				if (File.Exists(strBMP))
				{
					File.Delete(strBMP);
				}
			}
			catch
			{
			}

			FileStream f = new System.IO.FileStream(strBMP, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);

			try
			{
				// sync=1 is sent to the unit's screenshot URL; HTTP/1.0 is used unless http11 is
				// true.
				string URL = string.Format("http://{0}/screenshot.bmp?sync=1", ReplayIP);
				HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(URL);
				if (!http11)
					webReq.ProtocolVersion = HttpVersion.Version10;
				HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse();
				Stream s = webRes.GetResponseStream();
 
				byte[] bBuffer = new byte[32467];
				long iSize = 0;
				while (true)
				{
					int iBytesRead = s.Read(bBuffer, 0, bBuffer.Length);
					iSize += iBytesRead;

					if (iBytesRead <= 0)
						break;

					f.Write(bBuffer, 0, iBytesRead);
				}
				s.Close();
			}
			catch (Exception e)
			{
				// A failed download is logged, and whatever bytes arrived stay in the bitmap file,
				// which is still closed below.
				WiRNSMain.DebugLogger.Log("Download: " + e);
			}

			f.Flush();
			f.Close();
			f.Dispose();

			try
			{
				if (File.Exists(strBMP))
				{
					// The JPEG is built only on request. If decoding or saving fails, the catch
					// deletes any JPEG so an older image does not remain.
					if (doJpeg)
					{
						WiRNSMain.CheckFileInUse(strJPG);
						if (File.Exists(strJPG))
						{
							File.Delete(strJPG);
						}
						Bitmap bmp = new Bitmap(strBMP);
						bmp.Save(strJPG, ImageFormat.Jpeg);
						bmp.Dispose();
					}
				}
			}
			catch
			{
				try
				{
					if (File.Exists(strJPG))
					{
						File.Delete(strJPG);
					}
				}
				catch
				{
				}
			}
		}
	
    private static string getPaddedHex(int l)
		{
			return getPaddedHex((long)l);
		}
		private static string getPaddedHex(long l)
		{
      // The hex form is uppercase and left-padded with zeros to eight digits, e.g. 255 gives
      // "000000FF"; longer values are not cut.
      string xl = l.ToString("X");
			for (int i = 8 - xl.Length; i > 0; i--)
			{
				xl = "0" + xl;
			}

			return xl;
		}
	
		/// <summary>
		/// Sends a record request built from the slot data to a ReplayTV unit.
		/// </summary>
		private string DoSlotRecord(string requestValues)
		{
			string slotdata = "";
			string replayid = "";
			int quality = 0;

			// A null query returns the error text. A token without '=', or a quality that is not
			// an integer, throws out of the method because the try comes later.
			if (requestValues != null)
			{
				string[] requestValues1 = requestValues.Split(new char[] { '&' });
				foreach (string tempValue in requestValues1)
				{
					string[] temp = tempValue.Split(new char[] { '=' });
					switch (temp[0])
					{
						case "slotdata":
							slotdata = temp[1];
							break;
						case "quality":
							quality = int.Parse(temp[1]);
							break;
						case "replayid":
							replayid = HttpUtility.UrlDecode(temp[1]);
							break;
					}
				}
			}
			else
			{
				return "ERROR: No slotdata passed to DoSlotRecord()";
			}

			// Exactly the first 144 characters are sent; slot data shorter than that makes
			// Substring throw.
			slotdata = slotdata.Substring(0, 144);

		{
			// Build record request
			string ip = ((WiRNS.Replay.ReplayType)(WiRNSMain.replays[replayid])).ip;
			
			// The unit is found in WiRNSMain.replays by the decoded replayid, and its IP goes into
			// the record URL.
			string URL = WiRNSMain.RecordRequestURL(ip, slotdata, quality);
			try
			{
				// A true result gives the success page and false gives the scheduling-error page;
				// an exception returns a page that shows the URL used.
				if (WiRNSMain.SendRecordRequest(URL))
					return "<HTML><FONT FACE=\"Verdana\">Show successfully added to " + replayid + ".</FONT></HTML>";
				else
					return "<HTML><FONT FACE=\"Verdana\">There was an error scheduling the show on " + replayid + ".</FONT></HTML>";
			}
			catch (Exception)
			{
				return "<HTML><FONT FACE=\"Verdana\">ERROR: Error while contacting the ReplayTV Unit: " + URL + ".</HTML>";
			}
		}
		}
  }
}
