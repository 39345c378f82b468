// BackupVerifier.cs
//
// This module verifies the backup file.

using System;
using System.IO;


namespace BackupVerifier
{
	/// <summary>
	/// Walks the backup once from front to back: each block starts with a 4-byte signature read as
	/// a little-endian UInt32, and file payloads are skipped by their 64-bit length instead of
	/// being read.
	/// </summary>
	public class Verifier
	{
		/// <summary>
		/// BinaryReader reads UInt32 values little-endian, so the first byte on disk is the lowest
		/// byte of each constant, which is why the tags are spelled backwards.
		/// </summary>
		const UInt32 m_FS_Signature = 0x73667331;     // 'sfs1' Backwards
		const UInt32 m_FS_EOF_Signature = 0x66736566; // 'fsef' Backwards
		const UInt32 m_FS_JETINT_Signature = 0x6A746931; // 'jti1' Backwards
		const UInt32 m_FS_JETINT_Empty_Signature = 0x6A693165; // 'ji1e' Backwards
		const UInt32 m_FS_JETINT_STM_Signature = 0x73746D31; // 'stm1' Backwards
		const UInt32 m_FS_JETINT_EOF_Signature = 0x656F6631; // 'eof1' Backwards

		const int m_SizeOfWCHAR = 2;
		const int m_SizeOfCHAR = 1;
		const int m_JETINT_Max_Streams = 10;
		const int m_SizeOfLogInfo_Low = 4;
		const int m_SizeOfLogInfo_High = 4;
		const int m_JET_BaseName_Length = 3;
		const int m_Max_Path_Length = 260;

		/// <summary>
		/// Keeps each chunk within Int64, the offset type FileStream.Seek takes.
		/// </summary>
		const UInt64 m_Max_Bytes_Read = long.MaxValue;

		String m_Error_FS_Signature = "Error Occured: The FileStream Signature is not Correct.";
		String m_Error_FS_EOF_Signature = "Error Occured: The FileStream EOF Signature is not Correct.";
		String m_Error_Unknown_Signature = "Error Occured: The Signature is unknown.";
		String m_Error_JETINT_Signature = "Error Occured: The JETINT Signature is not Correct.";
		String m_Error_UnexpectedEOF = "Error Occured: Unexpected End of File.";
		String m_Error_UnexpectedException = "Error Occured: Unexpected Exception: ";
		String m_Error_JETINT_Too_Many_Streams = "Error Occured: Too Many JetInt streams.";
		String m_Error_Max_Length = "Error Occured: The filename or extension is too long.";
		String m_Error_Occurred_At = "The Current Offset is ";

		private FileStream m_fs;
		private BinaryReader m_br;

		public Verifier()
		{
			//empty
		}

		// Start Verify
		// This procedure receives a filename then calls VerifyDirectory procedure.
		// PARAMETERS:
		//     String :Name of File.
		//     Return:bool
		public bool StartVerify( String FileName )
		{
			//Open the File stream
			try 
			{
				// FileShare.Read lets other readers open the file during the check but refuses
				// writers.
				m_fs = new FileStream( FileName, FileMode.Open, FileAccess.Read, FileShare.Read );
				m_br = new BinaryReader( m_fs );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				return( false );
			}


			UInt32 Sig;
			try
			{
				// Each pass needs a full 4-byte signature; a shorter tail raises
				// EndOfStreamException, which the catch below reports.
				while ( m_br.PeekChar() != -1 )
				{
					Sig = m_br.ReadUInt32();
					if ( Sig != m_FS_Signature)
					{

							// Once the JETINT signature appears, its result decides the whole file
							// and nothing after it is read by this loop.
							if ( Sig == m_FS_JETINT_Signature )
							{
								return( VerifyJetInt() );
							}
							else
							{
								Console.WriteLine( m_Error_Unknown_Signature );
								Console.WriteLine( m_Error_Occurred_At + m_fs.Position);
								return(false);
							}
					}
					else
					{
						if(!VerifyDirectory())
						{
							return( false );
						}
					}
				}
				return(false);
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position);
				return(false);
			}
		}

		// SeekBytes
		// This procedure seeks NumBytes forward from the Current Position in the File
		// PARAMETERS:
		//     UInt64 : Number of bytes
		//     return : bool
		private bool SeekBytes( UInt64 NumBytes )
		{
			try
			{
				while ( NumBytes > 0 )
				{
					Int64 BytesToRead;
					// Because we don't know how large of a number the
					// next read is.  Check to make sure it is less
					// than m_Max_Bytes_Read
					// Since a seek is the add function... Max_Byte_Read
					// is limiting how far to the right we can add
					if( NumBytes > m_Max_Bytes_Read )
					{
						// Example: NumBytes 2^64-1 is sent as long.MaxValue, then long.MaxValue
						// again, then 1, which is three Seek calls.
						BytesToRead = ( Int64 )m_Max_Bytes_Read;
					}
					else
					{
						BytesToRead = ( Int64) NumBytes;
					}

					// A seek past the end of the file does not fail here; the overrun shows up as
					// an EndOfStreamException on the next read.
					m_fs.Seek( BytesToRead, SeekOrigin.Current );

					NumBytes = NumBytes - ( UInt64 )BytesToRead;
				}

				return( true );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
		}

		// ConvertToULong
		// This procedure receives a Low and High number
		// and forms a UlongNum from it.
		// PARAMTER:
		//     UInt32 : Low number of bytes to read
		//     UInt32 : High number of bytes to read
		//     Return : ULong
		private UInt64 ConvertToULong( UInt32 LowPart, UInt32 HighPart )
		{
			UInt64 NumBytesToRead;

			// Example: LowPart 0x10 and HighPart 0x1 give 0x0000000100000010, which is 4294967312.
			NumBytesToRead = ( ( UInt64 ) HighPart ) << 32;

			NumBytesToRead = NumBytesToRead | LowPart;

			return( NumBytesToRead );
		}

		// VerifyDirectory
		// Precondition: Signature has already been matched.
		// This Procedures reads a directory and if verification
		// succeeds,seeks and continues to VerifyFile.
		private bool VerifyDirectory()
		{
			try
			{
				// Get Number of bytes in this directory
				UInt32 LowPart = m_br.ReadUInt32();
				UInt32 HighPart = m_br.ReadUInt32();

				UInt64 TotalBytesToRead = ConvertToULong( HighPart, LowPart );

				// Read the file signatures
				UInt32 Sig;
				// Each file entry starts with the FS signature; the directory ends at its EOF
				// signature or at the first entry that fails.
				do
				{	
					Sig = m_br.ReadUInt32();
					if ( Sig == m_FS_EOF_Signature )
					{
						return( true );
					}
					else if ( Sig != m_FS_Signature)
					{
							Console.WriteLine( m_Error_FS_Signature );
							Console.WriteLine( m_Error_Occurred_At + m_fs.Position);
							return( false );
					}
				}
				while ( VerifyFile( ref TotalBytesToRead ) );

				return( false );
			}
			catch( EndOfStreamException )
			{
				Console.WriteLine( m_Error_UnexpectedEOF );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
		}

		// VerifyFile
		// Precondition: The FileStreanName and Length have not been read.
		// Post condition: The FileStreamName_length has been verified.
		//                 The TotalBytesToRead are less now.
		//                 Bypass the info.
		private bool VerifyFile( ref UInt64 TotalBytesToRead )
		{
			try
			{
				UInt32 FileNameLength = m_br.ReadUInt32();

				// Check if the filename length is less than the max
				if( FileNameLength > m_Max_Path_Length )
				{
					Console.WriteLine( m_Error_Max_Length );
					Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
					return( false );
				}

				// The name length counts WCHARs, so 260 consumes 520 bytes. The cast to int cannot
				// overflow after the check above. ReadBytes returns a short array at end of file
				// instead of throwing, so a cut-off name is caught by the next ReadUInt32.
				m_br.ReadBytes((int)FileNameLength * m_SizeOfWCHAR );

				// Read Length
				UInt32 LowPart = m_br.ReadUInt32();
				UInt32 HighPart = m_br.ReadUInt32();

				UInt64 NumBytesToRead = ConvertToULong( LowPart, HighPart );

				// TotalBytesToRead is reduced only after the payload skip has succeeded.
				if (SeekBytes ( NumBytesToRead ))
				{
					// Decrement the TotalBytesToRead by this amount read.
					TotalBytesToRead = TotalBytesToRead - NumBytesToRead;

					return( true );
				}
				else
				{
					return( false );
				}
			}
			catch( EndOfStreamException )
			{
				Console.WriteLine( m_Error_UnexpectedEOF );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
		}


		// VerifyJetInt
		// Preconditon: The Signature has already been matched.
		// Post condition: Verification is complete.

		private bool VerifyJetInt()
		{
			try
			{
				// The next word is either the empty marker, which ends the section with success
				// and reads nothing more, or the JETINT signature repeated.
				UInt32 Sig = m_br.ReadUInt32();
				
				// This is for when no JetInt streams exists.
				// There are no streams and no logs.
				if ( Sig == m_FS_JETINT_Empty_Signature )
				{
					return( true );
				}

				if ( Sig != m_FS_JETINT_Signature )
				{
					Console.WriteLine( m_Error_JETINT_Signature );
					Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
					return( false );
				}
				
				if ( ! VerifyJetIntStreams( m_JETINT_Max_Streams ) )
				{
					return ( false );
				}


				// Logs start right after the stream list's EOF signature, so the stream pass must
				// have consumed exactly up to it.
				return( VerifyJetIntLogs() );
			}
			catch( EndOfStreamException )
			{
				Console.WriteLine( m_Error_UnexpectedEOF );
				return( false );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				return( false );
			}
		}



		// VerifyJetIntStreams
		// Precondition: JetInt Signature has already been matched.
		// Post Condition: All the jetint streams has been searched
		// and verification has been completed.
		private bool VerifyJetIntStreams( int MaxStreams )
		{
			// Number of file streams in the Jet Int array.
			int NumStreams = 0;

			try
			{
				UInt32 Sig;
				do
				{
					// Read FS Signature
					Sig = m_br.ReadUInt32();
					if ( Sig == m_FS_JETINT_EOF_Signature )
					{
						return( true );
					}

					if ( Sig != m_FS_JETINT_STM_Signature )
					{
						Console.WriteLine( m_Error_JETINT_Signature );
						Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
						return( false );
					}

					// Check if we do have to limit the number
					// of streams read.
					if ( MaxStreams > -1 )
					{
						// The count goes up before the check, so with MaxStreams 10 the list is
						// rejected when the tenth entry is reached. A value of -1 skips counting.
						NumStreams ++;
						if ( NumStreams >= MaxStreams )
						{
							Console.WriteLine( m_Error_JETINT_Too_Many_Streams );
							Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
							return( false );
						}
					}

					UInt32 FileNameLength = m_br.ReadUInt32();

					// Check if the filename length is less than the max
					if( FileNameLength > m_Max_Path_Length )
					{
						Console.WriteLine( m_Error_Max_Length );
						Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
						return( false );
					}

					// Consume the Name
					m_br.ReadBytes ( ( int )FileNameLength );

					//Cconsume file length 
					UInt32 NumBytesLo = m_br.ReadUInt32();
					UInt32 NumBytesHi = m_br.ReadUInt32();

					UInt64 NumBytes = ConvertToULong ( NumBytesLo, NumBytesHi );

					if ( ! SeekBytes ( NumBytes ) )
					{
						return( false );
					}
				}
				while( true );
			}
			catch( EndOfStreamException )
			{
				Console.WriteLine( m_Error_UnexpectedEOF );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
		}

		// VerifyJetIntLogs
		// Pre condition: The Streams information is verified.
		// Post condition: the logs infomation has been verified.
		private bool VerifyJetIntLogs()
		{
			// After the stream list come 12 bytes of log info that are skipped unchecked, then a
			// second list in the same stream format with no entry limit.
			try
			{
				// Consume Log Info
				m_br.ReadBytes ( m_SizeOfLogInfo_Low ); 
				m_br.ReadBytes ( m_SizeOfLogInfo_Low );
				m_br.ReadBytes ( m_SizeOfLogInfo_High );

				// No limit for log files.
				return ( VerifyJetIntStreams( -1 ) );
			}
			catch( EndOfStreamException )
			{
				Console.WriteLine( m_Error_UnexpectedEOF );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
			catch ( Exception e )
			{
				Console.WriteLine( m_Error_UnexpectedException + e.Message );
				Console.WriteLine( m_Error_Occurred_At + m_fs.Position );
				return( false );
			}
		}
	}

	// This is the main program that takes one file
	// argument.
	class BackupVerifier
	{
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("You have to put the file you want to verify.  Usage: BackupVerifier filename");
				return 0;
			}

			Console.WriteLine("Verifying file: " + args[0]);
			Verifier vfy = new Verifier();
            bool result = vfy.StartVerify(args[0]);
            if (result == true)
            {
                Console.WriteLine("The file is valid.");
            }
            else
            {
                Console.WriteLine("The file is invalid.");
            }
			// The exit code is 0 for every outcome, so callers must read the printed verdict.
			return 0;
		}
	}
}
