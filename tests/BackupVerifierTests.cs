// BackupVerifierTests.cs
//
// These tests write backup files to a temp folder and verify them
// through the program's entry point and through Verifier.StartVerify.
// Every test redirects Console, so all stay in this one class.

using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;


namespace BackupVerifier.Tests
{
	public class VerifierTests : IDisposable
	{
		const UInt32 Sfs = 0x73667331;     // 'sfs1' Backwards
		const UInt32 Fsef = 0x66736566;    // 'fsef' Backwards
		const UInt32 Jti = 0x6A746931;     // 'jti1' Backwards
		const UInt32 Ji1e = 0x6A693165;    // 'ji1e' Backwards
		const UInt32 Stm = 0x73746D31;     // 'stm1' Backwards
		const UInt32 Eof = 0x656F6631;     // 'eof1' Backwards

		// A file of a directory: name "a.txt" in UTF-16 and 4 bytes of data.
		static readonly object[] m_File = [ Sfs, 5u, Encoding.Unicode.GetBytes( "a.txt" ), 4ul, new byte[ 4 ] ];
		// A JetInt stream: name "edb" in 1-byte characters and 2 bytes of data.
		static readonly object[] m_Stream = [ Stm, 3u, Encoding.ASCII.GetBytes( "edb" ), 2ul, new byte[ 2 ] ];
		// Nine JetInt streams, as many as the code allows.
		static readonly object[] m_NineStreams = [ .. Enumerable.Repeat( m_Stream, 9 ).SelectMany( Stream => Stream ) ];
		// A directory of three files.
		static readonly object[] m_Directory = [ Sfs, 12ul, .. m_File, .. m_File, .. m_File, Fsef ];

		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own folder and its own
		/// redirected output.
		/// </summary>
		private String m_TempDir = Directory.CreateTempSubdirectory( "BackupVerifier" ).FullName;
		private TextWriter m_Stdout = Console.Out;
		private StringWriter m_Output = new StringWriter();

		public VerifierTests()
		{
			Console.SetOut( m_Output );
		}

		public void Dispose()
		{
			// Console is restored before the delete, so a failing delete still leaves it restored.
			Console.SetOut( m_Stdout );
			Directory.Delete( m_TempDir, true );
		}

		// MakeFile
		// This procedure lays out the parts in a new file of the temp folder:
		// a UInt32 as its 4 little-endian bytes, a UInt64 as its low then its
		// high UInt32, a byte array as it is.
		// PARAMETERS:
		//     object[] : Parts of the file.
		//     Return   : Name of File.
		private String MakeFile( params object[] Parts )
		{
			String FileName = Path.Combine( m_TempDir, Path.GetRandomFileName() );
			using ( BinaryWriter bw = new BinaryWriter( File.Create( FileName ) ) )
			{
				foreach ( object Part in Parts )
				{
					if ( Part is UInt32 )
					{
						bw.Write( ( UInt32 )Part );
					}
					else if ( Part is UInt64 )
					{
						bw.Write( ( UInt64 )Part );
					}
					else
					{
						// Any part that is not a UInt32 or UInt64 must be a byte array, or this
						// cast throws. Plain int literals therefore need a u or ul suffix.
						bw.Write( ( byte[] )Part );
					}
				}
			}
			return( FileName );
		}

		[Fact]
		public void MainPrintsVerdictOrUsage()
		{
			// The argument array is wrapped so that Invoke passes it as Main's single parameter
			// instead of as separate arguments.
			object RunMain( params string[] Args ) => typeof( Verifier ).Assembly.EntryPoint.Invoke( null, [ Args ] );

			RunMain( MakeFile( [ .. m_Directory, Jti, Ji1e ] ) );
			Assert.EndsWith( "The file is valid." + Environment.NewLine, m_Output.ToString() );

			RunMain( MakeFile( Fsef ) );
			Assert.EndsWith( "The file is invalid." + Environment.NewLine, m_Output.ToString() );

			// Both runs above appended to m_Output, hence EndsWith. The usage text is compared
			// whole, so the output is cleared first.
			m_Output.GetStringBuilder().Clear();
			RunMain();
			Assert.Equal( "You have to put the file you want to verify.  Usage: BackupVerifier filename" + Environment.NewLine, m_Output.ToString() );
		}

		[Fact]
		public void StartVerifyAcceptsDirectoriesAndJetInt()
		{
			// Nine streams, 12 bytes of log info, then eighteen log streams.
			object[] JetInt = [ Jti, Jti, .. m_NineStreams, Eof, 0u, 0u, 0u, .. m_NineStreams, .. m_NineStreams, Eof ];

			Assert.True( new Verifier().StartVerify( MakeFile( [ .. m_Directory, .. m_Directory, .. JetInt ] ) ) );
			Assert.True( new Verifier().StartVerify( MakeFile( [ .. m_Directory, Jti, Ji1e ] ) ) );
			Assert.Equal( "", m_Output.ToString() );
		}

		[Fact]
		public void StartVerifyRejectsDirectoriesWithoutJetInt()
		{
			Assert.False( new Verifier().StartVerify( MakeFile( [ .. m_Directory, .. m_Directory ] ) ) );
			Assert.Equal( "", m_Output.ToString() );
		}

		/// <summary>
		/// Each expected offset counts the bytes written through the faulty part. For example, two
		/// Jti (8 bytes), nine 21-byte streams (189) and Stm (4) give 201. A null part list makes
		/// no file at all.
		/// </summary>
		public static TheoryData<String, object[]> Errors => new TheoryData<String, object[]>
		{
			{ "The Signature is unknown.\nThe Current Offset is 4\n", [ 0x12345678u ] },
			{ "The FileStream Signature is not Correct.\nThe Current Offset is 16\n", [ Sfs, 0ul, 0xDEADBEEFu ] },
			{ "The filename or extension is too long.\nThe Current Offset is 20\n", [ Sfs, 0ul, Sfs, 261u ] },
			{ "The JETINT Signature is not Correct.\nThe Current Offset is 8\n", [ Jti, 0xDEADBEEFu ] },
			{ "Too Many JetInt streams.\nThe Current Offset is 201\n", [ Jti, Jti, .. m_NineStreams, Stm ] },
			{ "Unexpected End of File.\nThe Current Offset is 40\n", [ Sfs, 10ul, Sfs, 1u, new byte[ 2 ], 10ul, new byte[ 3 ] ] },
			{ "Unexpected Exception: ", null },
		};

		[Theory]
		[MemberData( nameof( Errors ) )]
		public void StartVerifyReportsError( String Expected, object[] Parts )
		{
			// A path that was never created makes StartVerify fail while opening the file.
			String FileName = ( Parts == null ) ? Path.Combine( m_TempDir, "missing" ) : MakeFile( Parts );

			Assert.False( new Verifier().StartVerify( FileName ) );
			// Newlines are turned into "\n" so the expectations match on every platform.
			// StartsWith is used because more text, such as the exception message, may follow.
			Assert.StartsWith( "Error Occured: " + Expected, m_Output.ToString().Replace( Environment.NewLine, "\n" ) );
		}
	}
}
