/*
 * Parses one raw FTP directory-listing line into a name, byte size, timestamp and directory flag.
 * The string constructor picks the format by pattern. A line starting with a two-digit date is
 * read from fixed DOS-style columns. A run of "fact=value;" pairs followed by a space is read as
 * an MLSD facts line. Anything else is read from fixed Unix ls-style columns. The parameterless
 * constructor leaves every property at its default for callers to fill in.
 */
using LanneliaCommunication.Core.Pipe;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneliaCommunication.Enthernet.Ftp
{
    /// <summary>
    /// 描述了一个文件的详细信息，包含名称，大小等等
    /// </summary>
    /// <example>
    /// -i---- 20-04-08 下午        305395   8082_(6-2)_170608.lad
    /// -a---- 2021-5-9   7:59      247646144 test.bin
    /// -i----       20-04-08    上午        303509   breaker_2020-02-25_(14-55-18).lad
    /// -i----      9082-10-26    下午         24574   0233_1126_2020-6-129.lannelia
    /// </example>
    public class FtpFileItem
    {
        /// <summary>
        /// 实例化一个对象
        /// </summary>
        public FtpFileItem() { }

        /// <summary>
        /// 使用字符串来初始化的FTP的文件列表对象
        /// </summary>
        /// <param name="content">采用未处理的内容来初始化该对象</param>
        public FtpFileItem( string content )
        {
            if (System.Text.RegularExpressions.Regex.IsMatch( content, "^[0-9][0-9][-/]" ))
            {
                // The date has no century, so the first two digits of the current year are
                // prefixed, and the columns are taken as month, day, then year. Example: "04-08-20
                // 03:05PM" builds "2020-04-08 03:05:00".
                System.Text.StringBuilder sb = new System.Text.StringBuilder( );
                sb.Append( DateTime.Now.Year.ToString( ).Substring( 0, 2 ) );
                sb.Append( content.Substring( 6, 2 ) );
                sb.Append( "-" );
                sb.Append( content.Substring( 0, 2 ) );
                sb.Append( "-" );
                sb.Append( content.Substring( 3, 2 ) );
                sb.Append( " " );
                sb.Append( content.Substring( 10, 5 ) );
                sb.Append( ":00" );
                CreateTime = DateTime.Parse( sb.ToString( ) );
                // Only the first letter of the AM/PM marker at column 15 is checked. A 'P' turns
                // hour 3 into 15, 12PM stays 12, and 12AM drops to hour 0.
                if (content[15] == 'P' && CreateTime.Hour < 12)
                    CreateTime = CreateTime.AddHours( 12 );
                else if (content[15] == 'A' && CreateTime.Hour == 12)
                    CreateTime = CreateTime.AddHours( -12 );

                // A directory shows "<DIR>" at column 24 in place of the size. Files carry the
                // size padded in columns 18 to 38, and the name starts at column 39 in both cases.
                if (content.Substring(24, 5) == "<DIR>")
                {
                    IsDirectory = true;
                    Size = 0;
                    Name = content.Substring( 39 ).Trim( );
                }
                else
                {
                    IsDirectory = false;
                    Size = long.Parse( content.Substring( 18, 21 ).Trim( ) );
                    Name = content.Substring( 39 ).Trim( );
                }
            }
            else if( System.Text.RegularExpressions.Regex.IsMatch( content, "^([^=; ]+=[^; ]*;)+ " ) )
            {
                // MLSD-style facts line: "fact=value;" pairs in any order, one space, then the name.
                // Fact values hold no space, so the name starts after the first space. The type
                // check is case-sensitive, so any other type, including "type=cdir;" or
                // "TYPE=dir;", is read as a file.
                if( System.Text.RegularExpressions.Regex.IsMatch( content, "type=dir;" ) )
                {
                    IsDirectory = true;
                    Size = 0;
                    // modify=20210720035651;perm=fle;type=dir;unique=1000004F7;UNIX.group=0;UNIX.mode=0755;UNIX.owner=105; demo
                    System.Text.RegularExpressions.Match fmatch = System.Text.RegularExpressions.Regex.Match( content, "modify=[0-9]+;", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
                    if( fmatch.Success )
                    {
                        string time = fmatch.Value;
                        // The 14-digit stamp is sliced as yyyy MM dd HH mm ss after the
                        // 7-character "modify=" prefix, so modify=20210720035651; gives 2021-07-20
                        // 03:56:51. The parsed value has unspecified kind, so ToLocalTime treats
                        // it as UTC and shifts it to local time.
                        CreateTime = DateTime.Parse(time.Substring(7, 4) + "-" + time.Substring(11, 2) + "-" + time.Substring(13, 2) +
                            " " + time.Substring(15, 2) + ":" + time.Substring(17, 2) + ":" + time.Substring(19, 2)).ToLocalTime();

                        Name = content.Substring( content.IndexOf( ' ' ) + 1 );
                    }
                }
                else
                {
                    IsDirectory = false;
                    // modify=20210508065949;perm=adfr;size=247646144;type=file;unique=FD00U4489012;UNIX.group=0;UNIX.mode=0644;UNIX.owner=105; test.bin
                    System.Text.RegularExpressions.Match fmatch = System.Text.RegularExpressions.Regex.Match( content, "modify=[0-9]+;", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
                    if( fmatch.Success )
                    {
                        string time = fmatch.Value;
                        CreateTime = DateTime.Parse(time.Substring(7, 4) + "-" + time.Substring(11, 2) + "-" + time.Substring(13, 2) + 
                            " " + time.Substring(15, 2) + ":"+ time.Substring(17, 2) +":"+ time.Substring(19, 2)).ToLocalTime();
                    }

                    fmatch = System.Text.RegularExpressions.Regex.Match( content, "size=[0-9]+;", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
                    if( fmatch.Success )
                    {
                        string sizeStr = fmatch.Value;
                        // Strips the five-character "size=" prefix and the trailing semicolon, so
                        // size=247646144; yields 247646144.
                        Size = long.Parse( sizeStr.Substring( 5, sizeStr.Length - 6 ) );

                        Name = content.Substring( content.IndexOf( ' ' ) + 1 );
                    }
                }
            }
            else
            {
                // Unix ls-style line read by fixed columns: the name from column 55, the month
                // abbreviation at 42 parsed with invariant culture ("May" gives 5), the day at 46,
                // and at 49 either an hh:mm time or a year.
                Name = content.Substring( 55 ).Trim( );

                string mmm = content.Substring(42, 3).Trim();
                int month = DateTime.ParseExact( mmm, "MMM", System.Globalization.CultureInfo.InvariantCulture).Month;

                string dd = content.Substring(46, 2).Trim();
                int day = int.Parse(dd);


                string modify = content.Substring(49, 5).Trim();
                // A time means the year was left out. The current year is assumed, and if that
                // puts the stamp in the future it is moved back one year, so "Dec 31 23:00" read
                // on January 5 lands in the previous year.
                if (modify.Contains(":"))
                {
                    string year = DateTime.Now.Year.ToString();
                    CreateTime = DateTime.Parse( $"{year}-{month:D2}-{day:D2} {modify}:00" );
                    if (CreateTime > DateTime.Now)
                        CreateTime = CreateTime.AddYears(-1);
                }
                else
                {
                    // A year column carries no time, so the stamp is midnight of that day.
                    int year = int.Parse(modify);
                    CreateTime = DateTime.Parse( $"{year}-{month:D2}-{day:D2} 00:00:00" );
                }


                // The type comes from the first permission character. Directories get size 0, and
                // files read the size from columns 29 to 40.
                if (content.StartsWith( "d" ))
                {
                    IsDirectory = true;
                    Size = 0;
                }
                else
                {
                    IsDirectory = false;
                    Size = long.Parse(content.Substring(29, 12).Trim());
                }

            }
        }

        /// <summary>
        /// 文件或是文件夹的名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 文件的大小，长度为byte
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// 文件的创建日期
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 是否文件夹
        /// </summary>
        public bool IsDirectory { get; set; }
    }
}
