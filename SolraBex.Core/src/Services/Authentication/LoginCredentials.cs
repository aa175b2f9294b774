/*
 * Holds an email and password fixed at construction, plus LoggedOutException, which adds no
 * members of its own.
 */
using System;

namespace SolraBex.Services.Authentication
{
	public class LoggedOutException : Exception
	{
	}

	public class LoginCredentials
	{
		public LoginCredentials(string email, string password)
		{
			this.Email = email;
			this.Password = password;
		}

		public string Email { get; private set; }

		public string Password { get; private set; }
	}
}
