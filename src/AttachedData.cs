/*
 * Holds a named binary attachment. Its Content reads back as an empty array, never null, when it
 * is unset or set to null.
 */
namespace WikiHelpBuilder
{
	public class  AttachedData
	{
		private string m_name;
		private byte[] m_content;

		public string Name
		{
			get { return m_name; }
		}

		public byte[] Content
		{
			get
			{
				return
					m_content != null ? 
						m_content : 
						new byte[0];
			}
			set
			{
				m_content = value;
			}
		}

		public AttachedData(string name)
		{
			m_name = name;
		}
	}
}
