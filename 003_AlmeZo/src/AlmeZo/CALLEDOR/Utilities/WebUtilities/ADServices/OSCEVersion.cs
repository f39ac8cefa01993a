namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>
    /// An endpoint server's main.sub version; 0.0 until known.
    /// </summary>
    public class OSCEVersion
    {
        private int m_main = 0;
        private int m_sub = 0;

        public OSCEVersion()
        {
        }

        public OSCEVersion( int mainVersion, int subVersion )
        {
            m_main = mainVersion;
            m_sub = subVersion;
        }

        /// <summary>
        /// Negative, zero or positive as this version is older than, the same as or newer than
        /// main.sub, compared as numbers: 10.10 is newer than 10.5.
        /// </summary>
        public int CompareTo( int mainVersion, int subVersion )
        {
            if( m_main != mainVersion )
            {
                return m_main.CompareTo( mainVersion );
            }
            return m_sub.CompareTo( subVersion );
        }

        public int CompareTo( OSCEVersion other )
        {
            return CompareTo( other.m_main, other.m_sub );
        }

        /// <summary>
        /// "10.5.1134" gives 10.5; parts that are missing or not numbers count as 0.
        /// </summary>
        public static OSCEVersion Parse( string version )
        {
            string[] nums = ( version ?? string.Empty ).Split( '.' );
            int mainVersion = 0, subVersion = 0;
            int.TryParse( nums[ 0 ], out mainVersion );
            if( nums.Length > 1 )
            {
                int.TryParse( nums[ 1 ], out subVersion );
            }
            return new OSCEVersion( mainVersion, subVersion );
        }

        public override string ToString()
        {
            return m_main + "." + m_sub;
        }
    }
}
