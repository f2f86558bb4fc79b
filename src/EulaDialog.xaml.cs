/*
 * Shows the license text in a modal window and reports whether the user accepted it. The
 * constructor fills the version label and body from EulaTerms. Each button sets Accepted and
 * DialogResult together, which closes a window opened with ShowDialog. The title bar handler lets
 * the borderless window be dragged.
 */
using System.Windows;
using System.Windows.Input;

namespace AegisSecurityUI
{
    public partial class EulaDialog : Window
    {
        /// <summary>
        /// True only after the accept button is clicked; it stays false when the window is closed
        /// any other way, so callers can read it after ShowDialog returns.
        /// </summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// InitializeComponent must run first, because the named text elements only exist after it.
        /// </summary>
        public EulaDialog()
        {
            InitializeComponent();
            EulaVersionText.Text = "VERSION " + EulaTerms.CurrentVersion;
            EulaBodyText.Text = EulaTerms.FullText;
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, which is why the state is checked
        /// before calling it.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Setting DialogResult to true closes a dialog opened with ShowDialog and makes ShowDialog
        /// return true.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            DialogResult = true;
        }

        /// <summary>
        /// Mirrors Accept_Click: ShowDialog returns false and Accepted stays false.
        /// </summary>
        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            DialogResult = false;
        }
    }

    /// <summary>
    /// Holds the agreement text and its version label as constants, shared by the dialog and any
    /// code that compares versions.
    /// </summary>
    internal static class EulaTerms
    {
        /// <summary>
        /// Appended to the "VERSION " label in the dialog header; the heading inside FullText is
        /// typed separately and does not change when this constant does.
        /// </summary>
        public const string CurrentVersion = "1.1";
        /// <summary>
        /// Stored as display text only, not as a parsed date.
        /// </summary>
        public const string EffectiveDate = "July 8, 2026";

        /// <summary>
        /// Verbatim string: line breaks and blank lines are shown exactly as written in the text
        /// element, and any edit to the terms goes here.
        /// </summary>
        public static readonly string FullText =
@"AEGIS BLACKWALL END USER LICENSE AGREEMENT

Version 1.1 · Effective July 8, 2026

Please read this End User License Agreement (the “Agreement”) before using AEGIS Blackwall (the “Software”). By selecting “I accept,” installing, or using the Software, you agree to this Agreement. If you do not agree, do not use the Software.

1. LICENSE
The developer or distributor of AEGIS Blackwall (the “Publisher”) grants you a limited, revocable, non-exclusive, non-transferable license to install and use the Software on Windows devices that you own or are authorized to manage. The Software is licensed, not sold. All rights not expressly granted are reserved.

2. ACCEPTABLE USE
You may not sell, sublicense, rent, redistribute, reverse engineer, bypass security controls in, or use the Software unlawfully except where applicable law expressly permits such activity. You may not represent the Software as your own product or use it to access or modify a device without authorization.

3. SYSTEM AND SECURITY CHANGES
The Software can read and change Windows security, privacy, network, startup, firewall, encryption, and related system settings. Some actions require administrator approval and may affect applications, connectivity, performance, device behavior, or access to data. Review each action before approving it. You are responsible for confirming that changes are appropriate for your device and environment.

4. BACKUPS, ENCRYPTION, AND RECOVERY
Before changing security, startup, disk, or encryption settings, maintain current backups and preserve all passwords, recovery keys, and rescue media. The Software does not replace a backup or disaster-recovery plan. Loss of encryption credentials may permanently prevent access to data.

5. THIRD-PARTY SOFTWARE AND SERVICES
The Software may detect, open, link to, download, or help configure third-party products, websites, and services. Those products are provided by their respective owners under separate terms and privacy policies. Unless expressly stated, the Publisher is not affiliated with or endorsed by Microsoft, VeraCrypt, Mullvad, Proton, IVPN, or other third-party providers. Third-party names and marks belong to their owners.

6. PRIVACY AND LOCAL DATA
This build is designed to process security information and profile preferences locally on the device. Your AEGIS display name and profile picture are stored locally. Features or distribution methods that later collect or transmit personal information must be disclosed in an applicable privacy policy. You are responsible for reviewing that policy when provided.

7. UPDATES AND FEATURE CHANGES
The Publisher may add, change, suspend, or remove Software features and may provide updates that alter functionality or security behavior. A materially revised Agreement may require renewed acceptance before continued use.

8. NO PROFESSIONAL ADVICE
The Software provides device-management tools and status information. It does not provide legal, compliance, forensic, financial, or professional security advice and does not guarantee that a device is secure, private, malware-free, or compliant with any standard.

9. DISCLAIMER OF WARRANTIES
TO THE MAXIMUM EXTENT PERMITTED BY LAW, THE SOFTWARE IS PROVIDED “AS IS” AND “AS AVAILABLE,” WITHOUT WARRANTIES OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, NON-INFRINGEMENT, RELIABILITY, AVAILABILITY, OR ERROR-FREE OPERATION. SOME JURISDICTIONS DO NOT ALLOW CERTAIN DISCLAIMERS, SO SOME OF THESE TERMS MAY NOT APPLY TO YOU.

10. LIMITATION OF LIABILITY
TO THE MAXIMUM EXTENT PERMITTED BY LAW, THE PUBLISHER WILL NOT BE LIABLE FOR INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, EXEMPLARY, OR PUNITIVE DAMAGES, OR FOR LOSS OF DATA, CREDENTIALS, RECOVERY KEYS, PROFITS, BUSINESS, CONNECTIVITY, OR DEVICE USE ARISING FROM THE SOFTWARE. NOTHING IN THIS AGREEMENT EXCLUDES LIABILITY THAT CANNOT LEGALLY BE EXCLUDED.

11. TERMINATION
This license ends automatically if you materially violate this Agreement. On termination, stop using and remove the Software. Sections intended by their nature to survive termination will remain effective.

12. APPLICABLE LAW
This Agreement is governed by the laws applicable to the Publisher’s place of business, excluding conflict-of-law rules, except where mandatory consumer law provides otherwise. Your local statutory rights are not waived.

13. ENTIRE AGREEMENT
This Agreement is the entire agreement concerning your use of this Software and supersedes prior statements about the same subject. If one provision is unenforceable, the remaining provisions remain in effect.

By selecting “I accept,” you confirm that you have read, understood, and agreed to this Agreement.";
    }
}
