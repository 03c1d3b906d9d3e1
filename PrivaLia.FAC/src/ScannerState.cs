using System;
using GarleLio;

namespace PrivaLia.FAC
{
	/// <summary>
	/// Estado de la captura de huellas de un dispositivo Suprema. Lo usan a la vez
	/// el hilo de captura y quien la inicia o la cancela.
	/// </summary>
	class ScannerState
	{
		/// <summary>
		/// All fields are read and written only under lock(this), so the capture thread and the
		/// caller see one consistent state.
		/// </summary>
		private bool running = false;
		private ScanMode mode;
		private ScanResult result = ScanResult.None;
		private string template;
		private string user;

		public bool IsRunning
		{
			get { lock (this) return this.running; }
		}

		public ScanMode Mode
		{
			get { lock (this) return this.mode; }
		}

		public ScanResult Result
		{
			get { lock (this) return this.result; }
		}

		/// <summary>
		/// Plantilla capturada, en Base64.
		/// </summary>
		public string Template
		{
			get { lock (this) return this.template; }
		}

		public string User
		{
			get { lock (this) return this.user; }
			set { lock (this) this.user = value; }
		}

		/// <summary>
		/// Inicia una captura; false si ya hay una en curso.
		/// </summary>
		public bool Start(ScanMode mode)
		{
			lock (this)
			{
				if (this.running) return false;

				// Start clears the result and the template but keeps User, so a value set through
				// SetLastUser survives a new capture.
				this.running = true;
				this.mode = mode;
				this.result = ScanResult.None;
				this.template = null;
				return true;
			}
		}

		/// <summary>
		/// Detiene la captura en curso; false si no había ninguna.
		/// </summary>
		public bool Stop()
		{
			lock (this)
			{
				if (!this.running) return false;

				this.running = false;
				return true;
			}
		}

		public void StopWithSuccess(byte[] template)
		{
			lock (this)
			{
				// The Stop* methods do not check running; they always record a result, even after
				// Stop.
				this.running = false;
				this.result = ScanResult.Success;
				this.template = Convert.ToBase64String(template);
			}
		}

		public void StopWithSuccessUser(string user)
		{
			lock (this)
			{
				this.running = false;
				this.result = ScanResult.Success;
				this.user = user;
			}
		}

		public void StopWithError()
		{
			lock (this)
			{
				this.running = false;
				this.result = ScanResult.Error;
			}
		}
	}
}
