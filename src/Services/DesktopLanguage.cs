/*
 * Keeps one process-wide interface language, Thai or English, and translates already-built WPF
 * windows between the two. A fixed table of Thai/English text pairs is turned into two lookup
 * dictionaries, one for each direction. Initialize reads a saved choice at startup, and Set
 * changes the language, updates the .NET culture and can save the choice to a small text file.
 * Apply then walks a window's element trees and swaps every whole string that exactly matches a
 * table entry. Code that builds text itself calls T to choose between two literals. Apply only
 * reflects the language current at the moment it is called, so Set must run before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TSentinelVault.Services;

/// <summary>Global Thai/English interface language with recursive static UI translation.</summary>
public static class DesktopLanguage
{
    /// <summary>
    /// Holds only "th" or "en", because Set maps every other input to "th". It stays "th" until
    /// Initialize or Set runs, so any text produced before then comes out in Thai.
    /// </summary>
    public static string Code { get; private set; } = "th";
    /// <summary>
    /// Every choice of language in this class reads this property, so Translate and T follow any
    /// later Set call without further work.
    /// </summary>
    public static bool IsThai => Code == "th";
    /// <summary>
    /// Plain text file that holds the bare language code written by Set; Initialize trims it before
    /// use, so a trailing newline added by hand still matches.
    /// </summary>
    private static string PreferencePath => Path.Combine(AppPaths.ProductRoot, "ui.language");

    /// <summary>
    /// Each tuple pairs the same interface text in both languages, and the lookup keys are whole
    /// strings compared ordinally. Leading spaces, symbols such as "▣" or "＋", double spaces and
    /// embedded "\n" must therefore match the UI text exactly, or that text is left unchanged. When
    /// the same text appears in more than one tuple, only its first tuple counts for lookups from
    /// that side. For example, "Security and troubleshooting" appears twice with two different Thai
    /// forms.
    /// </summary>
    private static readonly (string Thai, string English)[] Pairs =
    [
        ("คลังส่วนตัวเข้ารหัส", "Encrypted private vault"),
        ("ค้นหาไฟล์ หมวดหมู่ หรือประเภท...", "Search files, categories, or types..."),
        ("คู่มือการใช้งาน", "User guide"), ("การตั้งค่า", "Settings"), ("▣ ล็อก", "▣ Lock"),
        ("＋ นำเข้าไฟล์", "＋ Import files"), ("⇩ รับไฟล์แชร์ .tshare", "⇩ Receive .tshare"),
        ("⇄ รับ–ส่งด้วยรหัส", "⇄ Transfer by code"), ("⌂  ไฟล์ทั้งหมด", "⌂  All files"),
        ("★  รายการโปรด", "★  Favorites"), ("▧  รูปภาพ", "▧  Images"), ("▶  วิดีโอ", "▶  Videos"),
        ("♫  เพลงและเสียง", "♫  Music and audio"), ("▤  เอกสาร", "▤  Documents"), ("▣  ไฟล์บีบอัด", "▣  Archives"),
        ("◇  ไฟล์อื่นๆ", "◇  Other files"), ("!  ตรวจสอบกำหนดยืนยัน", "!  Review confirmations"),
        ("หมวดหมู่", "Categories"), ("เพลย์ลิสต์", "Playlists"), ("ตำแหน่งคลัง", "Vault location"),
        ("เปิดโฟลเดอร์", "Open folder"), ("ไฟล์ทั้งหมด", "All files"), ("จัดการไฟล์สำคัญในคลังเข้ารหัสของคุณ", "Manage important files in your encrypted vault"),
        ("พื้นที่เข้ารหัส", "Encrypted storage"), ("ใกล้กำหนดยืนยัน", "Confirmation due soon"), ("รายละเอียด", "Details"),
        ("ยังไม่มีไฟล์ในมุมมองนี้", "No files in this view"), ("ลากไฟล์มาวางที่หน้าต่าง หรือนำเข้าด้วยปุ่มด้านซ้าย", "Drop files here or use Import on the left"),
        ("เลือกไฟล์เพื่อดูรายละเอียด", "Select a file to view details"), ("คำอธิบาย", "Description"), ("การเก็บรักษา", "Retention"),
        ("✓ ยืนยันเก็บต่อ", "✓ Confirm keeping"), ("▶ ดู / เปิดไฟล์", "▶ View / open file"), ("ส่งออก", "Export"),
        ("แก้ไข", "Edit"), ("☆ เพิ่ม/นำออกจากรายการโปรด", "☆ Add/remove favorite"), ("▧ สร้าง/อัปเดตภาพย่อ (Pro)", "▧ Create/update thumbnail (Pro)"),
        ("＋ เพิ่มในเพลย์ลิสต์", "＋ Add to playlist"), ("⌁ แชร์แบบเฉพาะผู้รับ (Pro)", "⌁ Recipient-only share (Pro)"),
        ("⇄ ส่งไป PC/มือถือด้วยรหัส (Pro)", "⇄ Send to PC/phone by code (Pro)"), ("ลบไฟล์จากคลัง", "Delete from vault"),
        ("คลังถูกปลดล็อก", "Vault unlocked"), ("กำลังทำงาน...", "Working..."), ("ทั่วไป", "General"),
        ("รหัสผ่านและกู้คืน", "Password and recovery"), ("บันทึกกิจกรรม", "Activity log"), ("Pro และคลาวด์", "Pro and cloud"),
        ("เกี่ยวกับ", "About"), ("การล็อกอัตโนมัติ", "Automatic locking"), ("นาที", "minutes"), ("แจ้งเตือนก่อนถึงกำหนดยืนยัน", "Confirmation reminder"),
        ("เตือนทุกครั้งก่อนส่งออกไฟล์แบบไม่เข้ารหัส", "Warn before exporting an unencrypted file"), ("ย้ายตำแหน่งคลัง...", "Move vault..."),
        ("เปลี่ยนรหัสผ่าน", "Change password"), ("รหัสผ่านปัจจุบัน", "Current password"), ("รหัสผ่านใหม่", "New password"), ("ยืนยันรหัสผ่านใหม่", "Confirm new password"),
        ("สร้าง Recovery Key ชุดใหม่", "Create a new Recovery Key"), ("แพ็กเกจและการชำระเงิน", "Plan and payment"), ("ดูแพ็กเกจ / ซื้อ Pro", "View plans / buy Pro"),
        ("แชร์เฉพาะผู้รับ", "Recipient-only sharing"), ("จัดการรหัสรับไฟล์และผู้รับ", "Manage receiving identities and contacts"), ("คลาวด์และไดรฟ์", "Cloud and drives"),
        ("ตรวจสอบตำแหน่งคลาวด์", "Check cloud locations"), ("โหมดฉุกเฉินและโปรไฟล์ลวง", "Emergency and decoy profile"), ("ตั้งค่าโปรไฟล์ลวง (Pro)", "Configure decoy profile (Pro)"),
        ("ปิด", "Close"), ("บันทึกการตั้งค่า", "Save settings"), ("ภาษา / Language", "Language / ภาษา"), ("สร้างหมวดหมู่", "Create category"),
        ("แก้ไขหมวดหมู่", "Edit category"), ("ชื่อหมวดหมู่", "Category name"), ("สัญลักษณ์", "Icon"), ("ภาพปก (ไม่บังคับ)", "Cover image (optional)"),
        ("เลือกภาพปก...", "Choose cover..."), ("นำภาพปกออก", "Remove cover"), ("ยกเลิก", "Cancel"), ("บันทึกหมวดหมู่", "Save category"),
        ("ตำแหน่งระดับบน", "Parent location"), ("ไม่มี — หมวดหมู่หลัก", "None — top-level category"), ("ดูไฟล์ — T-Sentinel Vault", "View file — T-Sentinel Vault"),
        ("เปิดภายนอก", "Open externally"), ("กำลังตรวจสอบและถอดรหัส...", "Verifying and decrypting..."), ("▶ เล่น", "▶ Play"),
        ("Ⅱ หยุดชั่วคราว", "Ⅱ Pause"), ("■ หยุด", "■ Stop"), ("◀ ก่อนหน้า", "◀ Previous"), ("ถัดไป ▶", "Next ▶"), ("เล่นต่อเนื่อง", "Continuous play"),
        ("ส่งไฟล์ระหว่าง PC และมือถือ", "Transfer between PC and phone"), ("ส่งไฟล์", "Send a file"), ("รับไฟล์", "Receive a file"), ("ไฟล์ในคลัง", "Vault file"),
        ("รหัสจากเครื่องรับ", "Code from receiving device"), ("เข้ารหัสและส่งไฟล์", "Encrypt and send file"), ("สร้างรหัสรับไฟล์", "Create receive code"),
        ("คัดลอกรหัส", "Copy code"), ("ตรวจและรับตอนนี้", "Check and receive now"), ("พื้นที่ส่วนตัวสำหรับไฟล์สำคัญของคุณ", "A private space for your important files"),
        ("ยินดีต้อนรับกลับ", "Welcome back"), ("เลือกโปรไฟล์แล้วกรอกรหัสผ่านเพื่อปลดล็อก", "Choose a profile and enter its password"), ("ยังไม่มีโปรไฟล์", "No profiles yet"),
        ("สร้างโปรไฟล์แรกหรือนำเข้าคลังเดิม", "Create your first profile or import an existing vault"), ("รหัสผ่าน", "Password"), ("ปลดล็อกคลัง", "Unlock vault"),
        ("ลืมรหัสผ่าน? ใช้ Recovery Key", "Forgot password? Use Recovery Key"), ("＋ สร้างโปรไฟล์", "＋ Create profile"), ("↗ นำเข้าคลังเดิม", "↗ Import existing vault"),
        ("?  คู่มือ", "?  Guide"), ("  ทำงานภายในเครื่องและโฟลเดอร์ที่คุณเลือก", "  Works locally in the folder you choose"),
        ("•  มีแบนเนอร์สนับสนุนผู้พัฒนา", "•  Includes a developer-support banner"), ("＋ นำเข้า .tscontact", "＋ Import .tscontact"),
        ("− นำออกจากเพลย์ลิสต์นี้", "− Remove from this playlist"), ("▶ เล่นต่อเนื่อง", "▶ Play continuously"), ("✓  AES-256-GCM พร้อมตรวจ tamper", "✓  AES-256-GCM with tamper detection"),
        ("✓  Native cloud connectors (หลังตั้งค่า OAuth)", "✓  Native cloud connectors (after OAuth setup)"), ("✓  กุญแจเนื้อหาผูกกับ Profile ID", "✓  Content keys bound to the Profile ID"),
        ("✓  คลัง PC และมือถือแยกกันได้ภายใต้บัญชีเดียว", "✓  Separate PC and mobile vaults under one account"),
        ("✓  ช่วงผ่อนผันและไม่ล็อกไฟล์เดิมเมื่อหมดอายุ", "✓  Grace period; existing files remain accessible after expiry"),
        ("✓  แชร์ .tshare ที่ผู้รับคนเดียวถอดได้", "✓  .tshare files decryptable only by the recipient"), ("✓  ใช้งานได้ 1 โปรไฟล์", "✓  One profile"),
        ("✓  ทดลองใช้ความสามารถ Pro ฟรี 7 วัน", "✓  Seven-day Pro trial"), ("✓  เปิด ดูตัวอย่าง และส่งออกไฟล์เดิม", "✓  Open, preview, and export original files"),
        ("✓  โปรไฟล์ลวงสำหรับสถานการณ์ถูกบังคับให้ปลดล็อก", "✓  Decoy profile for coerced-unlock situations"),
        ("✓  ภาพย่อรูป/วิดีโอที่เก็บแบบเข้ารหัส", "✓  Encrypted image/video thumbnails"), ("✓  ส่ง .tshare ที่เข้ารหัสระหว่าง PC ↔ มือถือ", "✓  Send encrypted .tshare files between PC ↔ phone"),
        ("✓  หมวดหมู่ เพลย์ลิสต์ และวันหมดอายุ", "✓  Categories, playlists, and expiry dates"), ("✓  หลายโปรไฟล์ และไม่มีโฆษณา", "✓  Multiple profiles and no ads"),
        ("✓ ยืนยันเก็บรายการที่เลือก", "✓ Confirm selected items"), ("3 วิ", "3 sec"), ("5 วิ", "5 sec"), ("10 วิ", "10 sec"), ("15 วิ", "15 sec"),
        ("AES-256-GCM  •  ดัชนีเข้ารหัส", "AES-256-GCM  •  Encrypted index"),
        ("Free ยังเข้ารหัสด้วยกุญแจสุ่มเฉพาะโปรไฟล์ ไม่มีการใช้กุญแจกลางที่ทุกคนถอดได้", "Free still uses a random profile-specific key; there is no shared master key."),
        ("Native OAuth API ต้องใส่ Client ID/Redirect URI ของบัญชีนักพัฒนาก่อนเปิดใช้จริง", "Native OAuth APIs require your developer Client ID and redirect URI before use."),
        ("Pro รายปี — ต่ออายุด้วยตนเอง", "Annual Pro — renew manually"), ("T-Sentinel จะไม่เก็บสำเนา Recovery Key และฝ่ายสนับสนุนไม่ควรขอรหัสนี้จากคุณ", "T-Sentinel does not retain your Recovery Key, and support should never ask you for it."),
        ("การตั้งค่า — T-Sentinel Vault", "Settings — T-Sentinel Vault"),
        ("การลบอย่างปลอดภัยบน SSD/คลาวด์ไม่สามารถรับประกันการเขียนทับทางกายภาพได้ การลบจะนำ blob และข้อมูลอ้างอิงออกจากคลังทันที", "Secure physical overwrite cannot be guaranteed on SSDs or cloud storage. Deletion immediately removes the blob and its vault references."),
        ("การสร้างชุดใหม่จะยกเลิก Recovery Key เดิมทันที เก็บรหัสใหม่นอกเครื่องและอย่าส่งให้ฝ่ายสนับสนุน หากทำรหัสผ่านและ Recovery Key หายพร้อมกัน จะไม่มีใครถอดรหัสไฟล์ได้", "Creating a new Recovery Key immediately revokes the old one. Store it off-device and never send it to support. If both your password and Recovery Key are lost, nobody can decrypt the files."),
        ("การสร้างภาพย่ออัตโนมัติเป็นความสามารถ Pro", "Automatic thumbnail creation is a Pro feature"), ("การแสดงบนหน้าหลัก", "Home-page display"),
        ("กำลังเชื่อมต่อ QuadaTro อย่างปลอดภัย…", "Connecting securely to QuadaTro…"), ("กำลังเปิดระบบสมาชิกและการชำระเงิน…", "Opening membership and payment…"),
        ("กำหนดยืนยัน", "Confirmation due"), ("กำหนดราคาในระบบร้านค้า", "Configured in the store"),
        ("กำหนดใหม่จะต่อจากกำหนดปัจจุบัน จึงไม่เสียวันที่เหลือ", "The next period starts after the current due date, so remaining days are preserved"),
        ("กิจกรรม", "Activity"), ("กู้คืนโปรไฟล์ — T-Sentinel Vault", "Recover profile — T-Sentinel Vault"), ("เก็บถาวร จนกว่าจะลบเอง", "Keep indefinitely until manually deleted"),
        ("เก็บรหัสนี้แยกจากเครื่องและคลังข้อมูล เช่น พิมพ์เก็บในตู้เซฟหรือใส่ password manager ที่เชื่อถือได้ ผู้ที่มีรหัสนี้และสำเนาคลังสามารถตั้งรหัสผ่านใหม่และเปิดไฟล์ได้", "Store this key separately from the device and vault, such as in a safe or trusted password manager. Anyone with this key and a copy of the vault can reset the password and open its files."),
        ("ขนาด", "Size"), ("ข้อควรระวัง", "Caution"),
        ("ข้อสำคัญ: ฟังก์ชันนี้ไม่ส่งสัญญาณขอความช่วยเหลือ ไม่ลบข้อมูล และไม่รับประกันความปลอดภัยทางกายภาพ ควรเตรียมข้อมูลธรรมดาที่สมจริงไว้ในโปรไฟล์ลวง", "Important: This feature does not send a distress signal, delete data, or guarantee physical safety. Keep plausible ordinary data in the decoy profile."),
        ("ค้นหา OneDrive, Dropbox และ Google Drive for desktop ที่ติดตั้งใน Windows", "Find OneDrive, Dropbox, and Google Drive for desktop installed on Windows"),
        ("คลังจะอยู่ที่", "Vault will be located at"), ("คลังส่วนตัวสำหรับ Windows ใช้ AES-256-GCM พร้อมการยืนยันความถูกต้องของข้อมูล และ PBKDF2-SHA256 สำหรับสร้างกุญแจจากรหัสผ่าน", "The Windows private vault uses authenticated AES-256-GCM and PBKDF2-SHA256 password key derivation."),
        ("คลาวด์และไดรฟ์ — T-Sentinel Vault", "Cloud and drives — T-Sentinel Vault"), ("คลาวด์และไดรฟ์ที่ตรวจพบ", "Detected cloud and drive locations"),
        ("คัดลอก ตรวจสอบ SHA-256 และสลับตำแหน่งเมื่อข้อมูลครบเท่านั้น", "Copy, verify SHA-256, and switch only after all data is complete"),
        ("คัดลอกและย้ายไปตำแหน่งใหม่", "Copy and move to the new location"), ("โฆษณา", "Advertisement"),
        ("จัดกลุ่มไฟล์ด้วยชื่อ คำอธิบาย สัญลักษณ์ และภาพปก", "Group files with names, descriptions, icons, and covers"),
        ("จัดการ public key ของโปรไฟล์และรายชื่อผู้รับที่เชื่อถือ", "Manage the profile public key and trusted recipients"),
        ("จำนวนวันต่อรอบ", "Days per period"), ("ฉันชำระแล้ว — ตรวจสอบสิทธิ์", "I have paid — check access"),
        ("ฉันได้บันทึก Recovery Key ไว้ในที่ปลอดภัยแล้ว", "I have stored the Recovery Key safely"), ("ชำระ T-Sentinel Pro", "Pay for T-Sentinel Pro"),
        ("ชำระ T-Sentinel Pro — QuadaTro", "Pay for T-Sentinel Pro — QuadaTro"), ("ชื่อ", "Name"), ("ชื่อโปรไฟล์", "Profile name"),
        ("ชื่อเพลย์ลิสต์", "Playlist name"), ("ชื่อไฟล์", "File name"),
        ("ใช้ไคลเอนต์เดสก์ท็อปของผู้ให้บริการเพื่อซิงก์ blob ที่เข้ารหัส โดยผู้ให้บริการไม่เห็นชื่อหรือเนื้อหาไฟล์ต้นฉบับ", "Use the provider's desktop client to sync encrypted blobs. The provider cannot see original file names or content."),
        ("ใช้ภาพปกที่เลือก", "Use selected cover"), ("ใช้รหัสครั้งเดียวกับอุปกรณ์ที่เปิด Pro ด้วยบัญชี QuadaTro เดียวกัน", "Use a one-time code with a device activated under the same QuadaTro account"),
        ("ใช้สัญลักษณ์เท่านั้น", "Use icon only"), ("ซื้อ / เปิดใช้ Pro ด้วยบัญชีเดิม", "Buy / activate Pro with the same account"),
        ("ซื้อและตรวจสอบสิทธิ์ได้จากในโปรแกรม โดยไม่เก็บข้อมูลบัตรไว้ในเครื่อง", "Purchase and verify access in the app without storing card details on this device"),
        ("ดูรายละเอียด", "View details"), ("ตรวจสอบและยืนยัน", "Review and confirm"), ("ต้องทำเครื่องหมายยืนยันก่อน จึงจะกดเสร็จสิ้นได้", "Check the confirmation box before selecting Finish"),
        ("ต้องยืนยันการเก็บต่อเป็นระยะ", "Require periodic keep confirmation"), ("ต่ออายุ", "Renew"), ("ตั้งรหัสผ่านใหม่", "Set a new password"),
        ("ตั้งรหัสลวงให้เปิดโปรไฟล์สำรองแทน โดยไม่ลบไฟล์ ไม่แจ้งเตือน และไม่เปิดเผยโปรไฟล์จริง", "Set a decoy password that quietly opens a backup profile without deleting files, sending alerts, or revealing the real profile"),
        ("ตัวอย่าง ABCD-EFGH • แพ็กเกจเข้ารหัสต้องมีขนาดไม่เกิน 20 MB", "Example: ABCD-EFGH • Encrypted package must not exceed 20 MB"),
        ("ตำแหน่งจัดเก็บ", "Storage location"), ("ตำแหน่งปัจจุบัน", "Current location"), ("ติดตั้ง OneDrive, Dropbox หรือ Google Drive for desktop ก่อน", "Install OneDrive, Dropbox, or Google Drive for desktop first"),
        ("แต่ละโปรไฟล์มีกุญแจเข้ารหัสและคลังข้อมูลแยกกัน", "Each profile has separate encryption keys and storage"), ("นโยบายการเก็บไฟล์", "File-retention policy"),
        ("นำเข้าเมื่อ", "Imported"), ("แนะนำ", "Recommended"), ("บันทึก", "Save"), ("บันทึก Recovery Key", "Save Recovery Key"),
        ("บันทึก Recovery Key — T-Sentinel Vault", "Save Recovery Key — T-Sentinel Vault"), ("บันทึกนี้ถูกเก็บอยู่ในดัชนีเข้ารหัส (สูงสุด 250 รายการ)", "This log is stored in the encrypted index (up to 250 entries)"),
        ("บันทึกเป็นไฟล์ข้อความ", "Save as a text file"), ("บันทึกเพลย์ลิสต์", "Save playlist"), ("บันทึกอย่างปลอดภัย", "Store safely"),
        ("ประเภท", "Type"), ("ปรับพฤติกรรม ความปลอดภัย และตรวจสอบกิจกรรมของคลัง", "Adjust behavior and security, and review vault activity"), ("เปลี่ยนบัญชี", "Change account"),
        ("เปลี่ยนภาษาเมนูหลักและหน้าต่างการทำงาน", "Change the language of menus and working windows"), ("เปิดตำแหน่ง", "Open location"), ("เปิดในเบราว์เซอร์", "Open in browser"),
        ("โปรแกรมจะถอดรหัสไฟล์ลงพื้นที่ชั่วคราวในเครื่องนี้ แล้วเข้ารหัสใหม่ด้วย public key ของเครื่องรับก่อนอัปโหลด เว็บจึงไม่สามารถเปิดอ่านไฟล์ได้", "The app decrypts the file into local temporary storage, then re-encrypts it with the receiver's public key before upload, so the website cannot read it."),
        ("โปรแกรมจะหยุดงานเบื้องหลังชั่วคราว คัดลอกทุกไฟล์ ตรวจ hash และลองเปิดดัชนีเข้ารหัสจากปลายทางก่อนเปลี่ยนตำแหน่ง ต้นฉบับจะยังคงอยู่เป็นสำเนาสำรองและจะไม่ถูกลบอัตโนมัติ", "The app pauses background work, copies every file, verifies hashes, and opens the encrypted index at the destination before switching. The original remains as a backup and is not deleted automatically."),
        ("โปรไฟล์ลวง — T-Sentinel Vault", "Decoy profile — T-Sentinel Vault"), ("โปรไฟล์สำรองที่จะเปิด", "Backup profile to open"), ("ผู้รับที่เชื่อถือ", "Trusted recipients"),
        ("ผู้รับที่เชื่อถือ — T-Sentinel Vault", "Trusted recipients — T-Sentinel Vault"), ("เพิ่ม", "Add"), ("เพิ่มในเพลย์ลิสต์", "Add to playlist"),
        ("แพ็กเกจ — T-Sentinel Vault", "Plans — T-Sentinel Vault"), ("ฟรี", "Free"), ("โฟลเดอร์หลักปลายทาง", "Destination parent folder"),
        ("ไฟล์ชนิดนี้ไม่มีตัวดูภายในโปรแกรม", "This file type has no built-in viewer"), ("ไฟล์ที่ใกล้ถึงกำหนดยืนยัน", "Files nearing confirmation"),
        ("ไฟล์ที่ใกล้ถึงกำหนดยืนยัน — T-Sentinel Vault", "Files nearing confirmation — T-Sentinel Vault"),
        ("ไฟล์ไม่ต้องถูกเข้ารหัสใหม่ ระบบจะห่อ master key ด้วยรหัสผ่านใหม่", "Files do not need to be re-encrypted; the master key will be wrapped with the new password"),
        ("ภาพปก", "Cover"), ("เมื่อกด “ยืนยันเก็บต่อ” โปรแกรมจะเลื่อนกำหนดออกไปตามจำนวนวันนี้ หากเลยกำหนด โปรแกรมจะลบเมื่อเปิดและปลดล็อกคลัง หรือระหว่างที่โปรแกรมทำงาน", "Confirming moves the due date forward by this number of days. If overdue, the item is deleted when the vault is unlocked or while the app is running."),
        ("เมื่อใส่รหัสลวงที่หน้าเปิดคลัง โปรแกรมจะเปิดโปรไฟล์สำรองแทนอย่างเงียบ ๆ", "Entering the decoy password at unlock quietly opens the backup profile instead"),
        ("เมื่ออีกเครื่องส่งสำเร็จ หน้านี้จะตรวจและนำไฟล์เข้าคลังอัตโนมัติทุก 4 วินาที", "After the other device sends the file, this page checks and imports it automatically every four seconds"),
        ("ไม่เลือกทั้งหมด", "Clear all"), ("ยกเลิกโหมดลวง", "Disable decoy mode"), ("ยังไม่พบโฟลเดอร์ซิงก์คลาวด์", "No cloud-sync folders found"), ("ย้ายตำแหน่งคลัง", "Move vault"),
        ("ย้ายตำแหน่งคลัง — T-Sentinel Vault", "Move vault — T-Sentinel Vault"), ("ยืนยันรหัสผ่าน", "Confirm password"), ("ยืนยันรหัสลวง", "Confirm decoy password"),
        ("รวมภาพ วิดีโอ เพลง หรือไฟล์ที่ต้องการเปิดต่อเนื่อง", "Collect images, videos, audio, or files to play continuously"),
        ("รหัสนี้ใช้ตั้งรหัสผ่านใหม่เมื่อคุณลืมรหัสผ่าน โดยไม่ต้องถอดรหัสไฟล์ใหม่", "Use this key to set a new password without re-encrypting files"),
        ("รหัสผ่านจริงของโปรไฟล์ปัจจุบัน", "Real password of the current profile"), ("รหัสผ่านจริงของโปรไฟล์สำรอง", "Real password of the backup profile"),
        ("รหัสรับไฟล์ของโปรไฟล์นี้", "Receive identity for this profile"), ("รหัสลวงใหม่", "New decoy password"),
        ("ระบบจะใช้ Recovery Key เปิดเฉพาะ master key แล้วห่อใหม่ด้วยรหัสผ่านใหม่ ไฟล์เข้ารหัสทั้งหมดจะไม่ถูกส่งออกและไม่ต้องเข้ารหัสใหม่", "The Recovery Key opens only the master key, which is then re-wrapped with the new password. Encrypted files are neither exported nor re-encrypted."),
        ("รับ–ส่งด้วยรหัส — T-Sentinel Vault", "Code transfer — T-Sentinel Vault"), ("รายชื่อผู้รับ", "Recipients"), ("รายละเอียดไฟล์", "File details"), ("รายละเอียดและการเก็บรักษา", "Details and retention"),
        ("ลบ", "Delete"), ("ลบเมื่อถึงวันและเวลาที่กำหนด", "Delete at a specified date and time"), ("ล็อกคลังเมื่อไม่มีการใช้งาน (0 = ไม่ล็อกอัตโนมัติ)", "Lock after inactivity (0 = never auto-lock)"),
        ("เลือก", "Select"), ("เลือก “เปิดภายนอก” เพื่อเปิดสำเนาชั่วคราวด้วยโปรแกรมเริ่มต้น หรือ “ส่งออก” เพื่อบันทึกเป็นไฟล์เดิม", "Choose Open externally to open a temporary copy in the default app, or Export to save the original file"),
        ("เลือก...", "Browse..."), ("เลือกได้ทั้งไดรฟ์ภายใน ไดรฟ์ภายนอก NAS หรือโฟลเดอร์ที่ OneDrive/Google Drive/Dropbox ซิงก์ไว้", "Choose an internal drive, external drive, NAS, or a folder synced by OneDrive, Google Drive, or Dropbox"),
        ("เลือกทั้งหมด", "Select all"), ("เลือกผู้รับนี้", "Choose this recipient"), ("เลือกเพลย์ลิสต์ปลายทาง", "Choose a destination playlist"),
        ("เลือกแพ็กเกจที่เหมาะกับคุณ", "Choose the plan that fits you"), ("เลือกภาพ...", "Choose image..."), ("เลือกหลายรายการแล้วกดยืนยันเพียงครั้งเดียว", "Select multiple items and confirm once"),
        ("แลกไฟล์ .tscontact ระหว่าง PC ↔ มือถือเพียงครั้งเดียว แล้วส่ง .tshare ที่เฉพาะ private key ของเครื่องผู้รับเปิดได้", "Exchange a .tscontact between PC ↔ phone once, then send .tshare files that only the receiver's private key can open"), ("วันที่ลบ", "Deletion date"),
        ("วันล่วงหน้า (1–90 วัน)", "Advance notice (1–90 days)"), ("วางได้ทั้งแบบมีหรือไม่มีขีด เช่น TSR1-XXXX-...", "Paste with or without hyphens, for example TSR1-XXXX-..."), ("เวลา", "Time"), ("เวลา (HH:mm)", "Time (HH:mm)"), ("เวอร์ชัน 1.11.0", "Version 1.11.0"),
        ("ไว้ภายหลัง", "Later"), ("อัปเดตโปรแกรม", "Application updates"), ("ตรวจหาอัปเดต", "Check for updates"), ("อัปเดต T-Sentinel Vault", "Update T-Sentinel Vault"),
        ("มี T-Sentinel Vault รุ่นใหม่", "A new T-Sentinel Vault version is available"), ("รายละเอียดรุ่นนี้", "What's new"), ("ขนาดดาวน์โหลด", "Download size"), ("เผยแพร่", "Published"),
        ("ดาวน์โหลดและติดตั้ง", "Download and install"), ("อัปเดตสำคัญ — แนะนำให้ติดตั้งก่อนใช้งานต่อ", "Important update — installing before continuing is recommended"),
        ("ไฟล์คลังและการตั้งค่าจะคงอยู่หลังอัปเดต", "Your vault files and settings remain after the update"),
        ("ตัวติดตั้งจะถูกตรวจลายเซ็นข้อมูลรุ่น ขนาดไฟล์ และ SHA-256 ก่อนเปิดทุกครั้ง หากข้อมูลไม่ตรง โปรแกรมจะยกเลิกอัตโนมัติ", "The installer metadata signature, file size, and SHA-256 are verified before launch. A mismatch cancels the update automatically."),
        ("ส่งรหัสนี้ไป PC/มือถือ", "Send this code to PC/phone"),
        ("ส่งรหัสนี้ให้ PC หรือมือถืออีกเครื่อง รหัสหมดอายุใน 30 นาทีและรับได้ครั้งเดียว", "Send this code to another PC or phone. It expires in 30 minutes and can be received once."),
        ("สร้างโปรไฟล์", "Create profile"), ("สร้างโปรไฟล์ — T-Sentinel Vault", "Create profile — T-Sentinel Vault"), ("สร้างพื้นที่ส่วนตัว", "Create a private space"),
        ("สร้างเพลย์ลิสต์", "Create playlist"), ("สร้างรหัสบนเครื่องที่จะรับไฟล์", "Create a code on the receiving device"), ("สัญลักษณ์กำหนดเอง", "Custom icon"),
        ("สามารถวางคลังไว้บนไดรฟ์ภายนอก NAS หรือโฟลเดอร์ซิงก์คลาวด์ได้ ไม่ควรย้ายไฟล์ภายใน .tsvault แยกจากกัน และควรรอให้ซิงก์เสร็จก่อนเปิดจากเครื่องอื่น", "The vault may be stored on an external drive, NAS, or cloud-sync folder. Do not move individual files inside .tsvault, and wait for sync to finish before opening it on another device."),
        ("สำเนาชั่วคราวจะถูกลบเมื่อปิดหน้าต่างนี้", "The temporary copy is deleted when this window closes"), ("สำหรับคลังส่วนตัวบน Windows", "For private vaults on Windows"),
        ("เสร็จสิ้น", "Finish"), ("แสดงรายการไฟล์ที่ต้องกดยืนยันเก็บต่อก่อนครบกำหนด", "Show files that require keep confirmation before they become due"),
        ("หนึ่งบัญชีใช้ได้บน PC 1 เครื่อง + มือถือ 1 เครื่อง", "One account works on one PC + one phone"),
        ("หลังสร้างโปรไฟล์ ระบบจะแสดง Recovery Key เพียงครั้งเดียว ใช้สำหรับตั้งรหัสผ่านใหม่หากลืมรหัสผ่าน กรุณาเตรียมที่เก็บรหัสซึ่งแยกจากเครื่องนี้", "After profile creation, the Recovery Key is shown once. It resets a forgotten password, so prepare storage separate from this device."),
        ("หากบัญชีมี Pro แล้ว เปิดใช้ PC หรือมือถืออีกประเภทได้โดยไม่คิดเงินเพิ่ม", "If the account already has Pro, activate the other device type at no extra charge"),
        ("ห้ามเปิดคลังเดียวกันพร้อมกันหลายเครื่อง และควรรอให้ index.tsidx กับโฟลเดอร์ data ซิงก์เสร็จก่อนสลับอุปกรณ์", "Do not open the same vault on multiple devices at once. Wait for index.tsidx and the data folder to finish syncing before switching devices."),
        ("เหลือเวลา", "Time remaining"), ("โหลดใหม่", "Reload"), ("อย่างน้อย 10 ตัวอักษร", "At least 10 characters"),
        ("อัตโนมัติ — ใช้ภาพย่อก่อน แล้วใช้ภาพปก", "Automatic — prefer thumbnail, then cover"),
        ("เข้ารหัสไฟล์และข้อมูลกำกับด้วย AES-256-GCM\nแยกกุญแจของแต่ละโปรไฟล์อย่างอิสระ", "Encrypt files and metadata with AES-256-GCM\nKeep every profile's keys independent"),
        ("1. สร้างโปรไฟล์", "1. Create a profile"), ("2. เก็บ Recovery Key", "2. Store the Recovery Key"), ("3. เข้าสู่ระบบ", "3. Sign in"),
        ("OneDrive, Dropbox และ Google Drive", "OneDrive, Dropbox, and Google Drive"), ("Pro และการแชร์", "Pro and sharing"),
        ("Pro และการแชร์เฉพาะผู้รับ", "Pro and recipient-only sharing"), ("T-Sentinel Vault • ตั้งแต่เริ่มต้นจนถึงการกู้คืนและย้ายคลัง", "T-Sentinel Vault • From first use to recovery and vault migration"),
        ("กด “นำเข้าไฟล์” แล้วเลือกได้หลายไฟล์ หรือจะลากไฟล์จาก File Explorer มาวางในหน้าหลักก็ได้ โปรแกรมจะเข้ารหัสแบบสตรีมและเก็บเป็นไฟล์ .tsvlt ในคลัง", "Select Import files and choose multiple files, or drag them from File Explorer onto the home page. The app encrypts them as a stream and stores .tsvlt blobs in the vault."),
        ("กด “สร้างโปรไฟล์” ตั้งชื่อ เลือกตำแหน่งคลัง และตั้งรหัสผ่านที่คาดเดายาก ตำแหน่งคลังอาจเป็นไดรฟ์ในเครื่อง ไดรฟ์ภายนอก หรือโฟลเดอร์ซิงก์คลาวด์", "Select Create profile, enter a name, choose a vault location, and set a strong password. The vault can be on a local drive, external drive, or cloud-sync folder."),
        ("กดปุ่ม FREE/PRO บนหน้าหลักเพื่อดูแพ็กเกจ ทดลองใช้ ซื้อ และรีเฟรชสิทธิ์ การรับเงินจริงต้องเชื่อม Licensing API และผู้ให้บริการชำระเงินของระบบก่อน", "Use the FREE/PRO button on the home page to view plans, start a trial, purchase, or refresh access. Live payments require the Licensing API and payment provider to be configured."),
        ("การตรวจหมดอายุทำหลังปลดล็อกและทุกหนึ่งนาทีขณะที่โปรแกรมทำงาน หากต้องการนโยบายลบตลอด 24 ชั่วโมง ต้องมีบริการเบื้องหลังเพิ่มเติม และประวัติไฟล์ของคลาวด์อาจยังเก็บสำเนาไว้", "Expiry is checked after unlock and every minute while the app runs. A 24-hour deletion policy requires an additional background service, and cloud version history may still retain copies."),
        ("กำหนดจำนวนวันสำหรับการยืนยัน เมื่อใกล้ครบกำหนด หน้าหลักจะแสดงแถบแจ้งเตือน กด “ตรวจสอบและยืนยัน” แล้วเลือกหลายไฟล์เพื่อยืนยันพร้อมกันได้ กำหนดใหม่จะต่อจากกำหนดเดิมจึงไม่เสียวันที่ยังเหลือ หากไม่ยืนยันภายในเวลา รายการจะถูกลบ", "Set the confirmation interval in days. Near the due date, the home page shows a reminder. Select Review and confirm to confirm several files at once. The next period starts from the existing due date, preserving remaining days. Overdue unconfirmed items are deleted."),
        ("กำหนดวันลบ", "Set a deletion date"), ("แก้ไขข้อมูลกำกับ", "Edit metadata"),
        ("แก้ไขรายการแล้วกำหนดวันและเวลาหมดอายุ เมื่อถึงเวลา โปรแกรมจะนำ blob และข้อมูลอ้างอิงออกจากคลัง", "Edit an item and set its expiry date and time. When due, the app removes its blob and vault references."),
        ("ค้นหาแบบภาษาไทย", "Thai-aware search"), ("ค้นหาไม่พบ", "No search results"), ("ค้นหาและจัดหมวดหมู่", "Search and organize"),
        ("ความปลอดภัยและการแก้ปัญหา", "Security and troubleshooting"), ("ความปลอดภัยและแก้ปัญหา", "Security and troubleshooting"),
        ("ความเป็นส่วนตัว: การค้นหาทำในหน่วยความจำหลังปลดล็อกคลังเท่านั้น โปรแกรมไม่สร้างดัชนีค้นหาแบบข้อความไว้นอกคลังเข้ารหัส", "Privacy: Search runs only in memory after the vault is unlocked. The app does not create a plaintext search index outside the encrypted vault."),
        ("คัดลอกหรือรอซิงก์โฟลเดอร์คลังให้ครบ กด “นำเข้าคลังเดิม” เลือกโฟลเดอร์ที่มี vault.profile.json แล้วใช้รหัสผ่านเดิมหรือ Recovery Key", "Copy or fully sync the vault folder, select Import existing vault, choose the folder containing vault.profile.json, and use the existing password or Recovery Key."),
        ("คู่มือการใช้งาน — T-Sentinel Vault", "User guide — T-Sentinel Vault"),
        ("เครื่องรับสร้างรหัส 8 ตัว แล้วให้เครื่องส่งที่เปิด Pro ด้วยบัญชี QuadaTro เดียวกันกรอกรหัส โปรแกรมเข้ารหัส .tshare ด้วย public key ของเครื่องรับก่อนอัปโหลด รหัสหมดอายุใน 30 นาทีและเว็บลบแพ็กเกจหลังรับสำเร็จ", "The receiver creates an eight-character code. Enter it on a sending device with Pro activated under the same QuadaTro account. The app encrypts a .tshare with the receiver's public key before upload. The code expires in 30 minutes, and the website deletes the package after successful receipt."),
        ("เคล็ดลับ: กดปุ่ม ? ที่หน้าหลักเพื่อกลับมาเปิดคู่มือนี้ได้ทุกเมื่อ", "Tip: Use the ? button on the home page to reopen this guide at any time."),
        ("โฆษณาในแพ็กเกจ Free", "Advertisements in the Free plan"),
        ("ช่วยผู้ใช้ผ่านขั้นตอนหรือแชร์หน้าจอโดยไม่ขอให้ส่ง Recovery Key หากผู้ใช้ทำทั้งรหัสผ่านและ Recovery Key หาย จะกู้ไฟล์ไม่ได้ การเพิ่ม master key ของบริษัทจะเป็น backdoor และทำให้ผู้ใช้ทุกคนเสี่ยง", "Guide users through the process or screen sharing without asking them to send a Recovery Key. If both the password and Recovery Key are lost, the files cannot be recovered. A company master key would be a backdoor that puts every user at risk."),
        ("แชร์ให้ผู้รับคนเดียว", "Share with one recipient"),
        ("ใช้ปุ่มแก้ไขเพื่อใส่คำอธิบาย หมวดหมู่ สัญลักษณ์ ภาพปก รายการโปรด และเงื่อนไขอายุไฟล์ ข้อมูลเหล่านี้อยู่ในดัชนีที่เข้ารหัส", "Use Edit to set the description, category, icon, cover, favorite status, and retention rules. This metadata is stored in the encrypted index."),
        ("ซื้อหรือจัดการแพ็กเกจ", "Buy or manage a plan"), ("ตัวกรองด้านซ้าย", "Filters on the left"), ("ตัวอย่างคำค้น", "Search examples"),
        ("ทดลองปิดและเปิดโปรไฟล์จากตำแหน่งใหม่ รวมถึงส่งออกไฟล์ตัวอย่างก่อนลบคลังเก่าด้วยตนเอง ห้ามแก้ไขหรือย้ายเฉพาะไฟล์ภายในโฟลเดอร์ .tsvault", "Close and reopen the profile from the new location and export a sample file before manually deleting the old vault. Never edit or move individual files inside .tsvault."),
        ("ที่หน้าเข้าสู่ระบบ เลือกโปรไฟล์ แล้วกด “ลืมรหัสผ่าน? ใช้ Recovery Key” กรอก Recovery Key และตั้งรหัสผ่านใหม่ ไฟล์ไม่ต้องถูกเข้ารหัสใหม่", "On the sign-in page, choose a profile and select Forgot password? Use Recovery Key. Enter the key and set a new password; files do not need to be re-encrypted."),
        ("นำเข้า เปิด และส่งออก", "Import, open, and export"), ("นำเข้า เปิด และส่งออกไฟล์", "Import, open, and export files"), ("นำเข้าไฟล์", "Import files"), ("แนวทางฝ่ายสนับสนุน", "Support guidance"),
        ("ปรับเวลาแจ้งล่วงหน้า", "Change advance notice"), ("ปลดล็อกโปรไฟล์อย่างน้อยหนึ่งครั้งเพื่อย้ายไฟล์รุ่นเก่า แล้วกด F5 ใน File Explorer หาก Windows ยังใช้ icon cache เดิม ให้ลงชื่อออกหรือเริ่ม Explorer ใหม่", "Unlock the profile at least once to migrate older files, then press F5 in File Explorer. If Windows still uses the old icon cache, sign out or restart Explorer."),
        ("ปิดคู่มือ", "Close guide"), ("เปลี่ยน Recovery Key", "Replace the Recovery Key"), ("เปิดคลังเดิมบนเครื่องใหม่", "Open an existing vault on a new device"),
        ("เปิดและดูตัวอย่าง", "Open and preview"), ("ไปที่ การตั้งค่า > ทั่วไป > แจ้งเตือนก่อนถึงกำหนดยืนยัน ค่าเริ่มต้นคือ 7 วัน และตั้งได้ระหว่าง 1–90 วัน", "Go to Settings > General > Confirmation reminder. The default is seven days, configurable from 1–90 days."),
        ("ไปที่ การตั้งค่า > ทั่วไป > ย้ายตำแหน่งคลัง เลือกโฟลเดอร์หลักปลายทาง โปรแกรมจะคัดลอก ตรวจ SHA-256 ทดลองเปิดดัชนี แล้วจึงสลับไปใช้ตำแหน่งใหม่ ต้นฉบับจะยังไม่ถูกลบ", "Go to Settings > General > Move vault, then choose the destination parent folder. The app copies the data, verifies SHA-256, opens the destination index, and only then switches locations. The original is not deleted."),
        ("ไปที่ การตั้งค่า > รหัสผ่านและกู้คืน > สร้าง Recovery Key ชุดใหม่ เมื่อสร้างเสร็จ ชุดเดิมจะใช้ไม่ได้ทันที", "Go to Settings > Password and recovery > Create a new Recovery Key. The previous key becomes invalid immediately."),
        ("ผู้รับส่งออก contact file (.tscontact) ให้ผู้ส่ง ผู้ส่งนำเข้ารายชื่อและตรวจ fingerprint ผ่านอีกช่องทาง จากนั้นเลือกไฟล์และสร้าง .tshare เฉพาะโปรไฟล์ผู้รับที่ตรงกันเท่านั้นจึงนำเข้าได้", "The receiver exports a contact file (.tscontact) to the sender. The sender imports it and verifies its fingerprint through another channel, then creates a .tshare. Only the matching recipient profile can import it."),
        ("พิมพ์ในช่องค้นหาด้านบน หรือกด Ctrl+F ระบบค้นหาจากชื่อไฟล์ คำอธิบาย หมวดหมู่ เพลย์ลิสต์ ประเภท และนามสกุล รองรับวรรณยุกต์ อักขระแฝง และการเว้นวรรคที่ต่างกันได้ดีขึ้น", "Type in the search box or press Ctrl+F. Search covers file names, descriptions, categories, playlists, types, and extensions, with improved handling of Thai marks, hidden characters, and spacing differences."),
        ("แพ็กเกจ Free อาจแสดงแบนเนอร์ประชาสัมพันธ์ของ T-Sentinel หรือ Publisher ที่กำหนดไว้ ภาพและข้อมูลโฆษณาโหลดผ่าน HTTPS โดยไม่ส่งชื่อโปรไฟล์ ชื่อไฟล์ หรือคำค้นหา การกดปุ่มจะเปิดเว็บไซต์ใน browser เริ่มต้น ส่วน Pro ไม่โหลดหรือแสดงโฆษณา", "The Free plan may show T-Sentinel or configured publisher banners. Images and ad data load over HTTPS without sending profile names, file names, or search terms. Buttons open the default browser. Pro neither loads nor displays ads."),
        ("ไฟล์เดิมยังเปิดและส่งออกได้ โปรแกรมจะหยุดเฉพาะการสร้างข้อมูล Pro ใหม่จนกว่าจะต่ออายุ", "Existing files remain openable and exportable. Only creation of new Pro data is paused until renewal."),
        ("เมื่อสมาชิกหมดอายุ", "When membership expires"),
        ("ย้ายคลังไปไว้ในโฟลเดอร์ซิงก์ รอให้ซิงก์สมบูรณ์ก่อนใช้เครื่องอื่น และอย่าเปิดคลังเดียวกันพร้อมกันหลายเครื่อง เพราะอาจเกิดไฟล์ขัดแย้ง", "Move the vault into a sync folder and wait for sync to complete before using another device. Do not open the same vault on several devices at once because sync conflicts may occur."),
        ("ย้ายคลังและคลาวด์", "Vault migration and cloud"), ("ย้ายคลังและใช้งานกับคลาวด์", "Move a vault and use cloud storage"),
        ("ยืนยันเก็บต่อเป็นรอบ", "Periodic keep confirmation"), ("เริ่มต้นใช้งาน", "Getting started"),
        ("ล้างตัวกรองด้านซ้าย เลือก “ไฟล์ทั้งหมด” แล้วค้นด้วยคำสั้น ๆ เช่นบางส่วนของชื่อ นามสกุล หรือหมวดหมู่ หากเพิ่งแก้ข้อมูล ให้กดออกจากช่องแก้ไขเพื่อบันทึกก่อน", "Clear the left-side filter, choose All files, and search for a short term such as part of a name, extension, or category. If you just edited data, leave the edit field first so it saves."),
        ("ลืมรหัสผ่านและ Recovery Key", "Forgotten password and Recovery Key"), ("เล่นสไลด์และวิดีโอต่อเนื่อง", "Continuous slideshow and video playback"),
        ("เลือกตัวกรอง อัลบั้ม หรือเพลย์ลิสต์ แล้วกด เล่นต่อเนื่อง เพื่อดูภาพแบบสไลด์โชว์และเล่นวิดีโอหรือเสียงรายการถัดไปอัตโนมัติ", "Choose a filter, album, or playlist and select Play continuously to show images as a slideshow and automatically play the next video or audio item."),
        ("เลือกโปรไฟล์ กรอกรหัสผ่าน แล้วกด “ปลดล็อกคลัง” โปรแกรมจะตรวจไฟล์ดัชนีและแสดงรายการในคลัง", "Choose a profile, enter its password, and select Unlock vault. The app verifies the index and displays the vault items."),
        ("เลือกไฟล์ทั้งหมด รายการโปรด รูปภาพ วิดีโอ เพลง เอกสาร ไฟล์บีบอัด หรือไฟล์อื่น ๆ ได้ทันที ช่องค้นหาจะค้นหาภายในตัวกรองที่กำลังเลือก", "Instantly filter all files, favorites, images, videos, music, documents, archives, or other files. Search runs within the selected filter."),
        ("เลือกไฟล์แล้วกด “ส่งออก” เลือกปลายทาง โปรแกรมจะถอดรหัสกลับเป็นชื่อและนามสกุลเดิม สำเนาที่ส่งออกจะไม่ถูกเข้ารหัส จึงควรเก็บหรือส่งต่ออย่างระมัดระวัง", "Choose a file, select Export, and choose a destination. The app restores the original name and extension. The exported copy is unencrypted, so store or share it carefully."),
        ("เลือกรายการแล้วกดเปิด รูปภาพและข้อความดูได้ภายในโปรแกรม ส่วนเสียง วิดีโอ และไฟล์ชนิดอื่นอาจเปิดผ่านโปรแกรมมาตรฐานของ Windows โดยใช้สำเนาชั่วคราวที่โปรแกรมลบเมื่อเลิกใช้งาน", "Select an item and open it. Images and text can be viewed in the app; audio, video, and other types may use the default Windows app with a temporary copy that T-Sentinel deletes afterward."),
        ("ส่งระหว่าง PC และมือถือด้วยรหัส", "Transfer between PC and phone by code"), ("ส่งออกไฟล์เดิม", "Export the original file"),
        ("สร้างโปรไฟล์เพื่อแยกคลังและกุญแจของแต่ละผู้ใช้ ข้อมูลของแต่ละโปรไฟล์จะไม่ปะปนกัน", "Create profiles to separate each user's vault and keys. Profile data never mixes."),
        ("สำคัญ: หากรหัสผ่านและ Recovery Key หายพร้อมกัน จะไม่มีใคร รวมถึงผู้พัฒนา ถอดรหัสไฟล์ได้ เพราะโปรแกรมไม่มีกุญแจกลางหรือ backdoor", "Important: If both the password and Recovery Key are lost, nobody—including the developer—can decrypt the files because there is no central key or backdoor."),
        ("สำรองข้อมูลอย่างถูกต้อง", "Back up correctly"), ("สำรองทั้งโฟลเดอร์คลังซึ่งมี vault.profile.json และ .tsvault ไปด้วยกัน ไฟล์ vault.profile.json เพียงไฟล์เดียวถอดรหัสข้อมูลไม่ได้ แต่จำเป็นต่อการระบุโปรไฟล์และกุญแจที่ถูกห่อ", "Back up the entire vault folder, including vault.profile.json and .tsvault. vault.profile.json alone cannot decrypt data, but it is required to identify the profile and wrapped keys."),
        ("หมวดหมู่และเพลย์ลิสต์", "Categories and playlists"), ("หมวดหมู่สร้างเป็นอัลบั้มซ้อนได้ เช่น ภาพ › งานแต่ง › พิธีเช้า การเลือกอัลบั้มแม่จะแสดงไฟล์ในอัลบั้มย่อย ส่วนเพลย์ลิสต์ใช้รวมไฟล์หลายชนิดเป็นชุดเดียวกัน ไฟล์หนึ่งรายการสามารถอยู่ในเพลย์ลิสต์ได้หลายชุด", "Categories can be nested as albums, such as Images › Wedding › Morning ceremony. Selecting a parent album includes items from its child albums. Playlists combine several file types, and an item can belong to multiple playlists."),
        ("หลังย้าย", "After moving"), ("หลังสร้างโปรไฟล์ โปรแกรมจะแสดง Recovery Key เพียงครั้งเดียว ให้บันทึกไว้นอกเครื่องและแยกจากโฟลเดอร์คลัง เช่น พิมพ์เก็บในที่ปลอดภัยหรือใส่ password manager", "After profile creation, the Recovery Key is shown once. Store it off-device and separate from the vault—for example, print it for safe storage or use a password manager."),
        ("อย่าแก้ชื่อ blob, index.enc หรือไฟล์ภายใน .tsvault ด้วยตนเอง และอย่าส่ง Recovery Key ให้บุคคลอื่น", "Never rename blobs, index.enc, or files inside .tsvault manually, and never send your Recovery Key to another person."),
        ("อายุไฟล์และการยืนยันเก็บต่อ", "File lifetime and keep confirmation"), ("อายุไฟล์และการลบ", "File lifetime and deletion"),
        ("ไอคอน .tsvlt ไม่เปลี่ยน", ".tsvlt icon did not change"),
        ("•  สัญญา สำคัญ  — ต้องพบทั้งสองคำ แม้อยู่คนละช่องข้อมูล\n•  pdf หรือ เอกสาร  — ค้นหาจากนามสกุลหรือประเภท\n•  รูปถาย  — ช่วยค้นหา “รูปถ่าย” แม้ไม่ได้พิมพ์วรรณยุกต์\n•  ท่องเที่ยว  — ค้นหาไฟล์ในหมวดหมู่หรือเพลย์ลิสต์ชื่อนี้",
            "•  important contract — requires both terms even in different fields\n•  pdf or document — search by extension or type\n•  รูปถาย — finds รูปถ่าย even without the tone mark\n•  travel — finds files in a category or playlist with this name")
    ];

    /// <summary>
    /// GroupBy followed by First builds the dictionary while keeping only the first pair for each
    /// repeated key; a plain ToDictionary over the raw tuples would throw an ArgumentException on
    /// the first duplicate. The ordinal comparer makes matching exact: "Cancel" and "cancel" are
    /// different keys, and Thai text is compared code point by code point, with no culture-aware
    /// equivalence.
    /// </summary>
    private static readonly Dictionary<string, string> ThaiToEnglish = Pairs.GroupBy(pair => pair.Thai, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().English, StringComparer.Ordinal);
    /// <summary>
    /// Same construction in the opposite direction. For "Security and troubleshooting", the earlier
    /// pair wins, so it maps back to "ความปลอดภัยและการแก้ปัญหา". A control that first showed the
    /// other Thai form ("ความปลอดภัยและแก้ปัญหา") therefore returns with the earlier form after a
    /// switch to English and back to Thai.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishToThai = Pairs.GroupBy(pair => pair.English, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().Thai, StringComparer.Ordinal);

    /// <summary>
    /// Loads the saved language at startup without writing it back (persist: false), so startup
    /// never rewrites the preference file. A missing file gives "th". Any exception while checking
    /// or reading the file is caught and also gives "th". File contents that are not "en" in any
    /// letter case are mapped to "th" by Set. The culture settings in Set are therefore always
    /// applied, even when the file cannot be read.
    /// </summary>
    public static void Initialize()
    {
        try { Set(File.Exists(PreferencePath) ? File.ReadAllText(PreferencePath).Trim() : "th", persist: false); }
        catch { Set("th", persist: false); }
    }

    /// <summary>
    /// Changes the language for the whole process and sets the current and default .NET cultures to
    /// match. It does not touch windows that are already open; callers run Apply on them
    /// afterwards. With persist left true, it also writes the code to the preference file. Write
    /// failures, including a failure to create the directories, are swallowed, so the in-memory
    /// language still changes even when it cannot be saved.
    /// </summary>
    public static void Set(string code, bool persist = true)
    {
        // Only an exact, case-insensitive "en" selects English. "EN" becomes "en", while "en-US",
        // " en" with a space, an empty string or null all become "th". Because of this, Code never
        // holds anything other than the two values the lookups expect.
        Code = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "th";
        // GetCultureInfo returns a cached, read-only CultureInfo. Formatting that follows the
        // current culture switches with it: under "th-TH", .NET's default calendar is the Thai
        // Buddhist calendar, so formatted years are 543 higher than under "en-US".
        var culture = System.Globalization.CultureInfo.GetCultureInfo(IsThai ? "th-TH" : "en-US");
        // CurrentCulture and CurrentUICulture affect the calling thread and the async flow that
        // continues from it.
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        // The DefaultThread settings cover threads that have not set a culture of their own, so
        // work started after this call formats text the same way as the UI thread.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        // EnsureApplicationDirectories runs first so that WriteAllText has a folder to write into.
        // The file then holds just "th" or "en", which is exactly what Initialize reads back.
        if (persist) { try { AppPaths.EnsureApplicationDirectories(); File.WriteAllText(PreferencePath, Code); } catch { } }
    }

    /// <summary>
    /// Chooses between two literals at the moment of the call. Strings built this way are not
    /// refreshed by a later Set; the code that built them must build them again. Text produced
    /// through T needs no entry in Pairs, because Apply only rewrites text that exactly matches an
    /// entry.
    /// </summary>
    public static string T(string thai, string english) => IsThai ? thai : english;

    /// <summary>
    /// Entry point for translating a tree after Set. Each call starts a new visited set, so calling
    /// Apply again on the same window after another language change walks every element again.
    /// ReferenceEqualityComparer tracks elements by identity, so an element type that overrides
    /// Equals can neither hide another element nor be skipped by mistake.
    /// </summary>
    public static void Apply(DependencyObject root)
    {
        ApplyCore(root, new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));
    }

    /// <summary>
    /// Translates the known text properties of one element, then recurses into its logical children
    /// and, for visual elements, its visual children. The logical tree reaches declared content
    /// that may not be rendered yet. The visual tree reaches parts created by templates. The two
    /// trees share many nodes, and the visited set makes sure each shared node is processed only
    /// once.
    /// </summary>
    private static void ApplyCore(DependencyObject root, HashSet<DependencyObject> visited)
    {
        // HashSet.Add returns false when the element is already in the set, which ends this branch
        // when the element was already reached through the other tree.
        if (!visited.Add(root)) return;
        // SetCurrentValue keeps a data binding in place, where a plain assignment would replace it
        // with a fixed value that no longer follows its source.
        if (root is Window window) window.SetCurrentValue(Window.TitleProperty, Translate(window.Title));
        // A TextBlock holds its text either in Text or in its Inlines collection. When Inlines is
        // empty, the Text value is translated as a whole. Otherwise each top-level Run is
        // translated on its own, so every Run must match a complete table entry; part of a
        // sentence is not found inside a longer string.
        if (root is TextBlock text)
        {
            // Translate returns unmatched text unchanged, so writing it back leaves the visible
            // text as it was; SetCurrentValue also keeps any binding on the property.
            if (text.Inlines.Count == 0) text.SetCurrentValue(TextBlock.TextProperty, Translate(text.Text));
            else foreach (var run in text.Inlines.OfType<Run>()) run.SetCurrentValue(Run.TextProperty, Translate(run.Text));
        }
        // Covers buttons, labels, check boxes and other ContentControls, but only when their
        // content is a plain string. When the content is an element, such as a panel, it is
        // skipped here and reached later through the tree walk.
        if (root is ContentControl content && content.Content is string s) content.SetCurrentValue(ContentControl.ContentProperty, Translate(s));
        // HeaderedContentControl types such as GroupBox, Expander and TabItem are also
        // ContentControls, so one element can have both its content and its header translated in
        // the same visit.
        if (root is HeaderedContentControl header && header.Header is string h) header.SetCurrentValue(HeaderedContentControl.HeaderProperty, Translate(h));
        // Only string tooltips are translated. A ToolTip object or element tooltip is left
        // unchanged here, because tooltips are not reached by the child walks below.
        if (root is FrameworkElement element && element.ToolTip is string tip) element.SetCurrentValue(FrameworkElement.ToolTipProperty, Translate(tip));
        // GridView column headers belong to the view definition, not to the element trees. They
        // are translated directly through the ListView's View, and only headers that are plain
        // strings are changed.
        if (root is ListView list && list.View is GridView grid) foreach (var column in grid.Columns)
                if (column.Header is string c) column.SetCurrentValue(GridViewColumn.HeaderProperty, Translate(c));
        // LogicalTreeHelper.GetChildren returns plain objects, and these can include bare strings
        // such as string content. OfType keeps only DependencyObjects, which are the only things
        // that can be walked further.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) ApplyCore(child, visited);
        // VisualTreeHelper throws an InvalidOperationException for anything that is neither a
        // Visual nor a Visual3D, such as a Run or a FlowDocument element. The type check keeps
        // those objects on the logical walk only. Visual children exist only after a template has
        // been applied, so running this before a window is shown reaches fewer template parts.
        if (root is Visual or System.Windows.Media.Media3D.Visual3D)
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
                ApplyCore(VisualTreeHelper.GetChild(root, i), visited);
    }

    /// <summary>
    /// The lookup direction depends on the current language. In Thai mode, text is looked up in the
    /// English-to-Thai dictionary; in English mode, in the Thai-to-English dictionary. With Code
    /// set to "en", "ยกเลิก" becomes "Cancel". After Set("th") and another Apply, "Cancel" becomes
    /// "ยกเลิก" again. Text already in the target language, and user data such as file names, match
    /// nothing and are returned as they are, so running Apply twice is harmless.
    /// </summary>
    private static string Translate(string value)
    {
        // Null or empty text is returned before the lookup, because Dictionary.TryGetValue throws
        // an ArgumentNullException for a null key. Empty text has no entry, so it would be
        // returned unchanged anyway.
        if (string.IsNullOrEmpty(value)) return value;
        // Matching is exact and ordinal, so extra whitespace, changed casing or text built by
        // concatenation fails the lookup. In that case the original value is returned rather than
        // an error.
        return (IsThai ? EnglishToThai : ThaiToEnglish).TryGetValue(value, out var translated) ? translated : value;
    }
}
