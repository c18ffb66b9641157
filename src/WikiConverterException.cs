/*
 * Exception for conversion failures that carries a line count along with its message and inner
 * exception.
 */
using System;

namespace WikiHelpBuilder
{
	public class WikiConverterException : Exception
	{
		private int m_lineCount;
		public  int LineCount
		{
			get{return m_lineCount;}
		}

		public WikiConverterException(int lineCount, string message, Exception innerException)
			:
			base(message, innerException)
		{
			m_lineCount = lineCount;
		}
	}
}
