/*
 * Provides the PDF, PGP and Office steps of the task runner. PDFsharp merges, splits and trims PDF
 * files and builds PDFs from images. BouncyCastle creates OpenPGP key pairs and encrypts and
 * decrypts files. Excel and Word are driven through COM interop to export sheets, ranges, charts
 * and documents. Each public method takes a Method, reads its Parameters by position, usually
 * passing paths through utils.parseFormula, and reports its outcome in a MethodResult: Status
 * "Active" with ErrorCode "0", or "Error" with "1" and the exception message. The Office methods
 * record the id of the process they start so that killProcess can end it after Quit or after a
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace tasker
{
    public partial class MethodLibary
    {
        #region PDF

        /// <summary>
        /// Merges PDF files into one. Parameters[0] and Parameters[1] name the files to merge, each
        /// a single file or a "*" pattern in one folder (Parameters[1] may be empty); their pages
        /// go into Parameters[2] in that order. Parameters[3] allows an existing target to be
        /// overwritten.
        /// </summary>
        public MethodResult pdfMerge(Method currentTaskMethod)
        {
            // The result is only set to "Active" after the last step has succeeded, so any
            // exception on the way yields "Error" from the catch below.
            MethodResult result = new MethodResult();

            try
            {
                // The paths go through utils.parseFormula. The overwrite flag is compared
                // literally, and only "true" in any case allows overwriting, so an empty
                // Parameters[3] means an existing target stops the step.
                string firstSource = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string secondSource = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() == "true";

                // The overwrite check runs before any source is read, so a refused step never
                // opens a PDF and leaves the existing target untouched.
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }

                List<string> sourceFiles = new List<string>();
                // The files of the first source come first, then those of the second. For example,
                // "C:\in\*.pdf" matching x.pdf and b.pdf, followed by "C:\extra.pdf", gives b.pdf,
                // x.pdf, extra.pdf.
                sourceFiles.AddRange(getSourceFiles(firstSource));
                // The second source is optional and is only expanded when it is not empty.
                if (secondSource != "")
                {
                    sourceFiles.AddRange(getSourceFiles(secondSource));
                }
                // A pattern that matches nothing yields an empty list rather than an exception, so
                // this check turns it into an error. A missing single file has already thrown in
                // getSourceFiles.
                if (sourceFiles.Count == 0)
                {
                    throw new Exception("No PDF files found.");
                }

                // The pages are imported into a new document first, so the target may also be one
                // of the source files.
                PdfDocument outputDocument = new PdfDocument();
                foreach (string sourceFile in sourceFiles)
                {
                    // PDFsharp only lets pages be added to another document from a file opened in
                    // Import mode. Each input is disposed once its pages have been copied.
                    using (PdfDocument inputDocument = PdfReader.Open(sourceFile, PdfDocumentOpenMode.Import))
                    {
                        foreach (PdfPage page in inputDocument.Pages)
                        {
                            outputDocument.AddPage(page);
                        }
                    }
                }
                // The folder of the target is created when missing, so Save also works for a new
                // path.
                createTargetFolder(target);
                outputDocument.Save(target);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                // Because the merged document is only saved at the end, a failure while reading
                // any source writes nothing to the target.
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Splits Parameters[0] into several PDF files in the folder Parameters[1]. Parameters[2]
        /// lists the page ranges, one file per range ("1-3,4,5-9"); when it is empty every page
        /// becomes its own file. The files are named after the source with the range appended,
        /// for example "report_1-3.pdf". Parameters[4] allows existing files to be overwritten.
        /// </summary>
        public MethodResult pdfSplit(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string targetFolder = utils.parseFormula(currentTaskMethod.Parameters[1]);
                // Spaces are removed so that "1 - 3, 5" reads as "1-3,5". The stripped text is
                // also what goes into the file names, so that input gives "report_1-3.pdf" and
                // "report_5.pdf".
                string pageRanges = currentTaskMethod.Parameters[2].Replace(" ", "");
                // Parameters[4] is the overwrite flag; only "true" in any case allows existing
                // files to be replaced.
                bool overwrite = currentTaskMethod.Parameters[4].ToLower() == "true";

                // An empty target folder falls back to the folder of the source. For example,
                // "C:\docs\report.pdf" writes its parts to "C:\docs".
                if (targetFolder == "")
                {
                    targetFolder = Path.GetDirectoryName(source);
                }
                if (!Directory.Exists(targetFolder))
                {
                    // Directory.CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(targetFolder);
                }

                // The source is opened once and stays open until every part has been saved,
                // because AddPage copies its pages from this document.
                using (PdfDocument inputDocument = PdfReader.Open(source, PdfDocumentOpenMode.Import))
                {
                    List<string> ranges = new List<string>();
                    // With no ranges given, each page becomes its own range. A 3-page file gives
                    // "1", "2" and "3", so the outputs are report_1.pdf, report_2.pdf and
                    // report_3.pdf.
                    if (pageRanges == "")
                    {
                        for (int i = 1; i <= inputDocument.PageCount; i++)
                        {
                            ranges.Add(i.ToString());
                        }
                    }
                    else
                    {
                        // Commas and semicolons both separate ranges, and empty entries are
                        // dropped, so "1-3,,5;" gives "1-3" and "5". Ranges may overlap, and a
                        // page then appears in more than one output file.
                        ranges.AddRange(pageRanges.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                    }

                    // All ranges are checked before the first file is written, so a bad range
                    // leaves no partial output behind.
                    List<List<int>> rangePages = new List<List<int>>();
                    foreach (string range in ranges)
                    {
                        // parsePageRange throws on a malformed range or one outside the file,
                        // which ends the step in this checking pass.
                        List<int> pages = parsePageRange(range, inputDocument.PageCount);
                        // This name is built again for the save below; the two expressions must
                        // stay the same, or the overwrite check would test a different file from
                        // the one written.
                        string targetFile = Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(source) + "_" + range + ".pdf");
                        if (File.Exists(targetFile) && !overwrite)
                        {
                            throw new Exception("Target file " + targetFile + " already exists.");
                        }
                        rangePages.Add(pages);
                    }

                    // ranges[i] and rangePages[i] were filled in the same order, so index i pairs
                    // a range's text with its page numbers.
                    for (int i = 0; i < ranges.Count; i++)
                    {
                        PdfDocument outputDocument = new PdfDocument();
                        foreach (int pageNumber in rangePages[i])
                        {
                            // Page numbers are counted from 1 while Pages is indexed from 0, hence
                            // the minus one.
                            outputDocument.AddPage(inputDocument.Pages[pageNumber - 1]);
                        }
                        // This save is only reached when the check above found no file of this
                        // name or overwriting is allowed.
                        outputDocument.Save(Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(source) + "_" + ranges[i] + ".pdf"));
                    }
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes the pages Parameters[2] ("2", "2-4,7") from the PDF file Parameters[0] and saves
        /// the rest as Parameters[1]; an empty Parameters[1] saves over the source.
        /// </summary>
        public MethodResult pdfDelete(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[1]);
                // Spaces are stripped as in pdfSplit, so "2 - 4, 7" is read as "2-4,7".
                string pageRanges = currentTaskMethod.Parameters[2].Replace(" ", "");

                // An empty target makes the step save over its own source.
                if (target == "")
                {
                    target = source;
                }

                // The remaining pages are imported into a new document, so the source file is
                // closed before it is saved over.
                PdfDocument outputDocument = new PdfDocument();
                using (PdfDocument inputDocument = PdfReader.Open(source, PdfDocumentOpenMode.Import))
                {
                    List<int> deletePages = new List<int>();
                    // Each range is checked against the page count, and duplicates are kept. For
                    // example, "2,2-3" yields the pages 2, 2 and 3.
                    foreach (string range in pageRanges.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        deletePages.AddRange(parsePageRange(range, inputDocument.PageCount));
                    }
                    // Input that is empty or consists only of separators gives no pages and is
                    // rejected.
                    if (deletePages.Count == 0)
                    {
                        throw new Exception("No pages to delete given.");
                    }
                    // Distinct keeps repeated pages from skewing the count. On a 2-page file,
                    // "1-2,2" gives 1, 2, 2; that is three entries but two distinct pages, which
                    // equals the page count, so the step is refused.
                    if (deletePages.Distinct().Count() == inputDocument.PageCount)
                    {
                        throw new Exception("A PDF file cannot have all of its pages deleted.");
                    }
                    // The kept pages stay in their original order. For example, deleting "2-3"
                    // from 5 pages keeps pages 1, 4 and 5.
                    for (int i = 1; i <= inputDocument.PageCount; i++)
                    {
                        if (!deletePages.Contains(i))
                        {
                            outputDocument.AddPage(inputDocument.Pages[i - 1]);
                        }
                    }
                }
                // The folder is only created when it is missing, which matters when the target
                // differs from the source.
                createTargetFolder(target);
                outputDocument.Save(target);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Puts images into a PDF file, one image a page. Parameters[0] is an image file or a "*"
        /// pattern in one folder (files taken in name order), Parameters[1] the PDF file and
        /// Parameters[2] allows it to be overwritten. Parameters[3] scales the images in percent.
        /// Parameters[4] is a page size such as "A4" or "Letter" with Parameters[5] "Portrait" or
        /// "Landscape", the image then centred on the page and shrunk to fit; an empty
        /// Parameters[4] makes every page the size of its image.
        /// </summary>
        public MethodResult pdfConvertImage(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string target = utils.parseFormula(currentTaskMethod.Parameters[1]);
                bool overwrite = currentTaskMethod.Parameters[2].ToLower() == "true";
                // A scale of 1 is 100 %. The value is parsed with the invariant culture, so "150"
                // becomes 1.5, and a decimal part is always written with ".", for example "50.5".
                double scale = 1;
                if (currentTaskMethod.Parameters[3] != "")
                {
                    scale = double.Parse(currentTaskMethod.Parameters[3], System.Globalization.CultureInfo.InvariantCulture) / 100;
                }
                // A scale of zero or below, for example "0" or "-10", would give an empty or
                // inverted picture, so it is refused.
                if (scale <= 0)
                {
                    throw new Exception("The image scale must be above 0 %.");
                }
                string pageSize = currentTaskMethod.Parameters[4];
                string orientation = currentTaskMethod.Parameters[5];

                // As in pdfMerge, the target is checked before any image is read.
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }

                // The files are not filtered by extension, so the pattern alone decides which
                // files are loaded as images.
                List<string> sourceFiles = getSourceFiles(source);
                if (sourceFiles.Count == 0)
                {
                    throw new Exception("No image files found.");
                }

                PdfDocument outputDocument = new PdfDocument();
                foreach (string sourceFile in sourceFiles)
                {
                    using (XImage image = XImage.FromFile(sourceFile))
                    {
                        // PointWidth and PointHeight give the image size in points, and the scale
                        // is applied on top. For example, an image 600 points wide at scale "50"
                        // is drawn 300 points wide.
                        double imageWidth = image.PointWidth * scale;
                        double imageHeight = image.PointHeight * scale;

                        PdfPage page = outputDocument.AddPage();
                        // With no page size, the page takes the scaled image size exactly, so the
                        // centring offsets below are zero and the image fills the page.
                        if (pageSize == "")
                        {
                            page.Width = XUnit.FromPoint(imageWidth);
                            page.Height = XUnit.FromPoint(imageHeight);
                        }
                        else
                        {
                            // The name is matched against PDFsharp's PageSize values ignoring
                            // case, so "a4" works; an unknown name throws and ends the step.
                            page.Size = (PageSize)Enum.Parse(typeof(PageSize), pageSize, true);
                            // Any orientation other than "landscape", including an empty one,
                            // keeps the default. The orientation is set before the fit below,
                            // which reads the page's width and height.
                            if (orientation.ToLower() == "landscape")
                            {
                                page.Orientation = PageOrientation.Landscape;
                            }
                            // An image larger than the page is shrunk to fit it, keeping its
                            // proportions.
                            double fit = Math.Min(1, Math.Min(page.Width.Point / imageWidth, page.Height.Point / imageHeight));
                            // For example, an image of 1190 × 842 points on an A4 portrait page of
                            // 595 × 842 gives fit = min(1, min(0.5, 1)) = 0.5, so it is drawn at
                            // 595 × 421. A smaller image keeps its size because fit never exceeds
                            // 1.
                            imageWidth = imageWidth * fit;
                            imageHeight = imageHeight * fit;
                        }

                        // The graphics object is disposed before the next page is added and before
                        // the document is saved.
                        using (XGraphics graphics = XGraphics.FromPdfPage(page))
                        {
                            // The image is centred by splitting the spare space evenly. In the
                            // example above, x = (595 − 595) / 2 = 0 and y = (842 − 421) / 2 =
                            // 210.5.
                            graphics.DrawImage(image, (page.Width.Point - imageWidth) / 2, (page.Height.Point - imageHeight) / 2, imageWidth, imageHeight);
                        }
                    }
                }
                createTargetFolder(target);
                outputDocument.Save(target);

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Reads one page range of a page-range list: "4" or "2-5", pages counted from 1.
        /// </summary>
        private static List<int> parsePageRange(string range, int pageCount)
        {
            List<int> pages = new List<int>();
            // "2-5" splits into "2" and "5", while "4" gives a single element, so first and last
            // then both read bounds[0] and the range is one page.
            string[] bounds = range.Split('-');
            int first;
            int last;
            // This rejects more than one dash, as in "1-2-3", and any part that is not a number.
            // For example, "-3" splits into "" and "3", and "3-" into "3" and ""; in both cases
            // the empty part fails TryParse.
            if (bounds.Length > 2 || !int.TryParse(bounds[0], out first) || !int.TryParse(bounds[bounds.Length - 1], out last))
            {
                throw new Exception("Invalid page range \"" + range + "\".");
            }
            // This refuses page 0, pages past the end and reversed ranges. For example, "8-12" on
            // a 10-page file and "5-2" both throw.
            if (first < 1 || last > pageCount || first > last)
            {
                throw new Exception("Page range \"" + range + "\" is outside the " + pageCount + " pages of the file.");
            }
            // Both ends are included, so "2-5" gives 2, 3, 4, 5.
            for (int i = first; i <= last; i++)
            {
                pages.Add(i);
            }
            return pages;
        }

        /// <summary>
        /// A path with "*" gives the matching files of its folder (top level only) in name order,
        /// any other path gives that file, which must exist.
        /// </summary>
        private static List<string> getSourceFiles(string source)
        {
            List<string> files = new List<string>();
            if (source.Contains("*"))
            {
                // Only the file name part may carry the wildcard. For example, "C:\scans\*.jpg"
                // searches the folder "C:\scans" for "*.jpg".
                DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(source));
                // GetFiles searches only the top level of the folder. The matches are sorted by
                // file name, so for example scan1.jpg comes before scan2.jpg, which sets the page
                // order in pdfMerge and pdfConvertImage.
                foreach (FileInfo file in folder.GetFiles(Path.GetFileName(source)).OrderBy(x => x.Name))
                {
                    files.Add(file.FullName);
                }
            }
            else
            {
                // The explicit check gives an error message that names the missing path.
                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("File not found: " + source);
                }
                files.Add(source);
            }
            return files;
        }

        private static void createTargetFolder(string target)
        {
            string targetFolder = Path.GetDirectoryName(target);
            // A bare file name such as "out.pdf" has an empty folder part, which means the current
            // directory, so nothing is created.
            if (targetFolder != "" && !Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }
        }

        #endregion

        #region PGP

        /// <summary>
        /// Generates an RSA key pair and writes it ASCII armored: the public key to Parameters[0],
        /// the private key to Parameters[1]. Parameters[2] allows existing key files to be
        /// overwritten, Parameters[3] is the user id (for example "Name &lt;mail@example.com&gt;"),
        /// Parameters[4] the passphrase that protects the private key (stored protected) and
        /// Parameters[5] the key size in bits (2048 when empty).
        /// </summary>
        public MethodResult generatePGPKey(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();

            try
            {
                string publicKeyPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
                string privateKeyPath = utils.parseFormula(currentTaskMethod.Parameters[1]);
                bool overwrite = currentTaskMethod.Parameters[2].ToLower() == "true";
                string identity = utils.parseFormula(currentTaskMethod.Parameters[3]);
                string passphrase = "";
                // An empty Parameters[4] leaves the passphrase empty; the private key is still
                // protected with it, so decryptFilePGP must then be given an empty passphrase too.
                if (currentTaskMethod.Parameters[4] != "")
                {
                    passphrase = utils.Unprotect(currentTaskMethod.Parameters[4]);
                }
                int keySize = 2048;
                if (currentTaskMethod.Parameters[5] != "")
                {
                    // A key size that is not a whole number makes int.Parse throw, and the step
                    // reports an error.
                    keySize = int.Parse(currentTaskMethod.Parameters[5]);
                }

                // Both files are checked together, so when either one exists and overwriting is
                // not allowed, neither is written.
                if (!overwrite && (File.Exists(publicKeyPath) || File.Exists(privateKeyPath)))
                {
                    throw new Exception("Key file already exists.");
                }

                RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
                // 0x10001 is the usual public exponent 65537, keySize is the modulus length in
                // bits, and 25 is the certainty used when testing the primes.
                keyPairGenerator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), keySize, 25));
                AsymmetricCipherKeyPair keyPair = keyPairGenerator.GenerateKeyPair();

                // One RSA key that both signs and encrypts; the private part is protected with the
                // passphrase under AES-256.
                PgpSecretKey secretKey = new PgpSecretKey(PgpSignature.DefaultCertification, PublicKeyAlgorithmTag.RsaGeneral,
                    keyPair.Public, keyPair.Private, DateTime.UtcNow, identity, SymmetricKeyAlgorithmTag.Aes256,
                    passphrase.ToCharArray(), null, null, new SecureRandom());

                // Both folders are created before any file is written, because the two key paths
                // may lie in different folders.
                createTargetFolder(publicKeyPath);
                createTargetFolder(privateKeyPath);
                // The inner using disposes the armored stream before the file stream, so the
                // armor's closing lines are written while the file is still open. The private key
                // is written first.
                using (Stream privateKeyFile = File.Create(privateKeyPath))
                using (ArmoredOutputStream armoredOutput = new ArmoredOutputStream(privateKeyFile))
                {
                    secretKey.Encode(armoredOutput);
                }
                using (Stream publicKeyFile = File.Create(publicKeyPath))
                using (ArmoredOutputStream armoredOutput = new ArmoredOutputStream(publicKeyFile))
                {
                    // The public key file holds the public half of the same key, together with the
                    // user id and its self-certification.
                    secretKey.PublicKey.Encode(armoredOutput);
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Encrypts the file Parameters[0] into Parameters[1] for the public key in the key file
        /// Parameters[2]. Parameters[3] allows an existing target to be overwritten, Parameters[4]
        /// names the symmetric algorithm (one of the editor's list, "AES256" when empty) and
        /// Parameters[5] "true" writes ASCII armored output instead of binary.
        /// </summary>
        public MethodResult encryptFilePGP(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();
            // target and targetWritten live outside the try so the catch can remove a partly
            // written output. targetWritten keeps a file that existed before the step, for example
            // one that stopped the step because overwriting was not allowed, from being deleted.
            string target = "";
            bool targetWritten = false;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
                target = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string publicKeyPath = utils.parseFormula(currentTaskMethod.Parameters[2]);
                bool overwrite = currentTaskMethod.Parameters[3].ToLower() == "true";
                string algorithmName = currentTaskMethod.Parameters[4];
                if (algorithmName == "")
                {
                    algorithmName = "AES256";
                }
                // Only "true" in any case selects armored output; any other value writes binary.
                bool armor = currentTaskMethod.Parameters[5].ToLower() == "true";

                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("File not found: " + source);
                }
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }

                // The editor's names ("AES256", "TripleDes", ...) match the BouncyCastle names
                // apart from case.
                SymmetricKeyAlgorithmTag algorithm = (SymmetricKeyAlgorithmTag)Enum.Parse(typeof(SymmetricKeyAlgorithmTag), algorithmName, true);

                PgpPublicKey encryptionKey = null;
                using (Stream keyFile = File.OpenRead(publicKeyPath))
                {
                    // GetDecoderStream accepts both armored and binary key files.
                    PgpPublicKeyRingBundle keyRings = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(keyFile));
                    foreach (PgpPublicKeyRing keyRing in keyRings.GetKeyRings())
                    {
                        foreach (PgpPublicKey key in keyRing.GetPublicKeys())
                        {
                            // The first key that can encrypt, in the first key ring that has one,
                            // is used; any further keys in the file are ignored.
                            if (key.IsEncryptionKey)
                            {
                                encryptionKey = key;
                                break;
                            }
                        }
                        // The inner break only leaves the key loop, so the ring loop needs its own
                        // break once a key is found.
                        if (encryptionKey != null)
                        {
                            break;
                        }
                    }
                }
                if (encryptionKey == null)
                {
                    throw new Exception("No encryption key found in " + publicKeyPath + ".");
                }

                createTargetFolder(target);
                using (Stream targetFile = File.Create(target))
                {
                    // From here on the target has been created by this step, so any later failure
                    // deletes it in the catch.
                    targetWritten = true;
                    Stream output = targetFile;
                    if (armor)
                    {
                        // With armor, the PGP packets go through the armored stream, which writes
                        // into the file.
                        output = new ArmoredOutputStream(targetFile);
                    }
                    // The true argument adds an integrity packet, which decryptFilePGP checks with
                    // Verify. The 64 KiB buffer (1 << 16 bytes) makes the generator write the data
                    // in chunks, so the encrypted length need not be known in advance.
                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(algorithm, true, new SecureRandom());
                    encryptedDataGenerator.AddMethod(encryptionKey);
                    using (Stream encryptedOutput = encryptedDataGenerator.Open(output, new byte[1 << 16]))
                    {
                        // The layers nest as encryption around Zip compression around a literal
                        // data packet. The usings close them innermost first, and each close
                        // completes its own packet.
                        PgpCompressedDataGenerator compressedDataGenerator = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                        using (Stream compressedOutput = compressedDataGenerator.Open(encryptedOutput))
                        {
                            PgpLiteralDataGenerator literalDataGenerator = new PgpLiteralDataGenerator();
                            // The literal packet records the source's file name, length and last
                            // write time; decryptFilePGP writes the data to its own target and
                            // does not use that name.
                            using (Stream literalOutput = literalDataGenerator.Open(compressedOutput, PgpLiteralData.Binary, Path.GetFileName(source), new FileInfo(source).Length, File.GetLastWriteTimeUtc(source)))
                            using (Stream sourceFile = File.OpenRead(source))
                            {
                                sourceFile.CopyTo(literalOutput);
                            }
                        }
                    }
                    if (armor)
                    {
                        // The armored stream is not in a using, so it is disposed here, after all
                        // encrypted data has been written and before the file is closed, which
                        // puts the armor footer at the end of the file.
                        output.Dispose();
                    }
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                // A half written target is not left behind.
                if (targetWritten && File.Exists(target))
                {
                    File.Delete(target);
                }
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Decrypts the file Parameters[0] (binary or ASCII armored) into Parameters[1] with the
        /// private key file Parameters[2] and its passphrase Parameters[3] (stored protected).
        /// Parameters[4] allows an existing target to be overwritten.
        /// </summary>
        public MethodResult decryptFilePGP(Method currentTaskMethod)
        {
            MethodResult result = new MethodResult();
            string target = "";
            bool targetWritten = false;

            try
            {
                string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
                target = utils.parseFormula(currentTaskMethod.Parameters[1]);
                string privateKeyPath = utils.parseFormula(currentTaskMethod.Parameters[2]);
                string passphrase = "";
                if (currentTaskMethod.Parameters[3] != "")
                {
                    // The passphrase is stored protected and is unprotected only for this run; an
                    // empty parameter stays an empty passphrase.
                    passphrase = utils.Unprotect(currentTaskMethod.Parameters[3]);
                }
                bool overwrite = currentTaskMethod.Parameters[4].ToLower() == "true";

                if (!File.Exists(source))
                {
                    throw new FileNotFoundException("File not found: " + source);
                }
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }

                PgpSecretKeyRingBundle secretKeyRings;
                using (Stream keyFile = File.OpenRead(privateKeyPath))
                {
                    // The whole key ring bundle is read into memory, so the key file is closed
                    // before decryption starts.
                    secretKeyRings = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(keyFile));
                }

                using (Stream sourceFile = File.OpenRead(source))
                {
                    // As with the key file, the encrypted source may be armored or binary.
                    PgpObjectFactory objectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(sourceFile));
                    PgpObject pgpObject = objectFactory.NextPgpObject();
                    // A marker packet may come before the encrypted data list.
                    if (!(pgpObject is PgpEncryptedDataList))
                    {
                        pgpObject = objectFactory.NextPgpObject();
                    }
                    PgpEncryptedDataList encryptedDataList = pgpObject as PgpEncryptedDataList;
                    if (encryptedDataList == null)
                    {
                        throw new Exception("The file is not PGP encrypted data.");
                    }

                    PgpPublicKeyEncryptedData encryptedData = null;
                    PgpPrivateKey privateKey = null;
                    // Only parts encrypted to a public key are considered; others, such as
                    // passphrase-encrypted parts, are skipped. The first part whose key id has a
                    // secret key in the bundle is used.
                    foreach (PgpEncryptedData data in encryptedDataList.GetEncryptedDataObjects())
                    {
                        PgpPublicKeyEncryptedData publicKeyData = data as PgpPublicKeyEncryptedData;
                        if (publicKeyData == null)
                        {
                            continue;
                        }
                        // GetSecretKey looks up the key id recorded in the encrypted part; a key
                        // id missing from the bundle gives null, and the search goes on with the
                        // next part.
                        PgpSecretKey secretKey = secretKeyRings.GetSecretKey(publicKeyData.KeyId);
                        if (secretKey != null)
                        {
                            try
                            {
                                // ExtractPrivateKey fails with a PgpException when the passphrase
                                // does not match, which is reported with a clearer message.
                                privateKey = secretKey.ExtractPrivateKey(passphrase.ToCharArray());
                            }
                            catch (PgpException)
                            {
                                throw new Exception("Wrong passphrase for the private key.");
                            }
                            encryptedData = publicKeyData;
                            break;
                        }
                    }
                    if (encryptedData == null)
                    {
                        throw new Exception("The file was not encrypted for a key in " + privateKeyPath + ".");
                    }

                    // GetDataStream uses the private key to recover the session key and yields the
                    // decrypted packet stream.
                    PgpObjectFactory plainFactory = new PgpObjectFactory(encryptedData.GetDataStream(privateKey));
                    PgpObject message = plainFactory.NextPgpObject();
                    // The compression layer is optional. When present, its contents are unpacked
                    // and the first packet inside is read.
                    if (message is PgpCompressedData)
                    {
                        plainFactory = new PgpObjectFactory(((PgpCompressedData)message).GetDataStream());
                        message = plainFactory.NextPgpObject();
                    }
                    // A signed file carries its one-pass signature list before the literal data.
                    if (message is PgpOnePassSignatureList)
                    {
                        message = plainFactory.NextPgpObject();
                    }
                    // Once the optional compression and signature list have been skipped, the next
                    // packet must be literal data; anything else is treated as a file without
                    // content.
                    PgpLiteralData literalData = message as PgpLiteralData;
                    if (literalData == null)
                    {
                        throw new Exception("The encrypted file holds no file data.");
                    }

                    createTargetFolder(target);
                    using (Stream targetFile = File.Create(target))
                    {
                        // As in encryptFilePGP, the flag is set only after this step has created
                        // the target.
                        targetWritten = true;
                        literalData.GetInputStream().CopyTo(targetFile);
                    }

                    // Verify is only called after the literal data has been read to its end,
                    // because the integrity check covers the whole decrypted stream.
                    if (encryptedData.IsIntegrityProtected() && !encryptedData.Verify())
                    {
                        throw new Exception("Integrity check of the encrypted file failed.");
                    }
                }

                result.Status = "Active";
                result.ErrorCode = "0";
                result.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                // A half written target, or one that failed its integrity check, is not left
                // behind.
                if (targetWritten && File.Exists(target))
                {
                    File.Delete(target);
                }
                result.Status = "Error";
                result.ErrorCode = "1";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        #endregion

        #region Excel and Word

        /// <summary>
        /// Publishes a sheet of the workbook Parameters[0] as a PDF file: Parameters[1] is the
        /// sheet, Parameters[2] a range on it (empty: the whole sheet), Parameters[3] the PDF file
        /// and Parameters[4] allows it to be overwritten.
        /// </summary>
        public MethodResult excelToPdfTransfer(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            // The parameters are read before the try; the range is used literally, without
            // parseFormula.
            string workbookPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string sheetName = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string range = currentTaskMethod.Parameters[2];
            string target = utils.parseFormula(currentTaskMethod.Parameters[3]);
            bool overwrite = currentTaskMethod.Parameters[4].ToLower() == "true";
            // A pid of 0 means no Excel process has been recorded, so there is nothing to kill.
            int pid = 0;
            try
            {
                // The check runs before Excel is started, so a refused step launches nothing.
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }
                Excel.Application excel = new Excel.Application();
                // DisplayAlerts = false stops Excel dialogs that would otherwise wait for a user
                // during an unattended run.
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                // As in runODBCQuery, the process id is read from the Excel window handle right
                // after start, so the catch can end this instance even if opening the workbook
                // fails.
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                // The workbook is only read, so it is opened read-only and closed unsaved.
                Excel.Workbook workbook = excel.Workbooks.Open(workbookPath, null, true);
                // A sheet name that is not in the workbook throws here, and the catch kills the
                // Excel process.
                Excel.Worksheet worksheet = workbook.Worksheets[sheetName];
                createTargetFolder(target);
                if (range == "")
                {
                    worksheet.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, target);
                }
                else
                {
                    // The range text is an Excel address such as "A1:F40", and only that block is
                    // exported.
                    worksheet.Range[range].ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, target);
                }
                // The workbook is closed unsaved and Excel asked to quit; the process is then
                // killed as well.
                workbook.Close(false);
                excel.Quit();
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Puts a range ("Transfer Excel range to Word", as a table of the cells' shown text) or a
        /// chart ("Transfer Excel chart to Word", as a picture) of the workbook Parameters[0],
        /// sheet Parameters[1], into the Word document Parameters[3]. Parameters[2] is the range
        /// (empty: the used range) or the chart's name. The table or picture takes the place of the
        /// text Parameters[4] in the document, or goes at its end when Parameters[4] is empty.
        /// </summary>
        public MethodResult excelToWordTransfer(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string workbookPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string sheetName = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string rangeOrChart = currentTaskMethod.Parameters[2];
            string documentPath = utils.parseFormula(currentTaskMethod.Parameters[3]);
            string placeholder = currentTaskMethod.Parameters[4];
            // The type must match this text exactly; any other type transfers a range.
            bool chart = currentTaskMethod.Type == "Transfer Excel chart to Word";
            int excelPid = 0;
            int wordPid = 0;
            // A GUID makes the temporary picture name unique per run. The file is deleted after
            // the try and catch, so it is removed on failure as well as on success.
            string chartImage = Path.Combine(Path.GetTempPath(), "CalvaRexChart" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                // An open document is refused before Excel or Word is started.
                if (utils.isFileinUse(documentPath))
                {
                    throw new Exception("Word document currently open.");
                }
                Excel.Application excel = new Excel.Application();
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out excelPid);
                Excel.Workbook workbook = excel.Workbooks.Open(workbookPath, null, true);
                Excel.Worksheet worksheet = workbook.Worksheets[sheetName];

                // The cells are read before Word starts; a chart is exported to a temporary
                // picture file. Nothing goes through the clipboard, so the step also runs without
                // a desktop session.
                List<List<string>> cells = new List<List<string>>();
                if (chart)
                {
                    Excel.ChartObject chartObject = (Excel.ChartObject)worksheet.ChartObjects(rangeOrChart);
                    chartObject.Chart.Export(chartImage, "PNG");
                }
                else
                {
                    // An empty parameter takes the sheet's UsedRange, the block from its first to
                    // its last used cell.
                    Excel.Range excelRange = rangeOrChart == "" ? worksheet.UsedRange : worksheet.Range[rangeOrChart];
                    int rowCount = excelRange.Rows.Count;
                    int columnCount = excelRange.Columns.Count;
                    for (int i = 1; i <= rowCount; i++)
                    {
                        List<string> row = new List<string>();
                        for (int j = 1; j <= columnCount; j++)
                        {
                            // Text is the cell's displayed, formatted content; for example, 0.5
                            // formatted as a percentage is copied as "50%".
                            row.Add(Convert.ToString(excelRange.Cells[i, j].Text));
                        }
                        cells.Add(row);
                    }
                }
                // Excel is closed and killed before Word starts, and excelPid is reset so the
                // catch does not try to kill it again.
                workbook.Close(false);
                excel.Quit();
                if (excelPid != 0) { killProcess(excelPid); }
                excelPid = 0;

                Word.Application word = new Word.Application();
                // Word is taken to be the newest WinWord process, because its process id cannot be
                // read from a window handle as with Excel.
                wordPid = getNewestProcessId("WinWord");
                Word.Document document = openWordDocument(word, documentPath);
                // Content spans the whole document body and is narrowed or collapsed below to the
                // insertion point.
                Word.Range wordRange = document.Content;
                if (placeholder != "")
                {
                    // Execute narrows wordRange to the found text, which is then emptied.
                    if (!findWordText(wordRange.Find, placeholder, "", Word.WdReplace.wdReplaceNone))
                    {
                        throw new Exception("Text \"" + placeholder + "\" not found in the Word document.");
                    }
                    wordRange.Text = "";
                }
                else
                {
                    object direction = Word.WdCollapseDirection.wdCollapseEnd;
                    // Collapsing to the end turns the whole-document range into an insertion point
                    // after the last character.
                    wordRange.Collapse(ref direction);
                }

                object missing = Type.Missing;
                if (chart)
                {
                    object linkToFile = false;
                    object saveWithDocument = true;
                    // The range is passed as an object because AddPicture takes it by reference;
                    // the picture is placed there.
                    object pictureRange = wordRange;
                    document.InlineShapes.AddPicture(chartImage, ref linkToFile, ref saveWithDocument, ref pictureRange);
                }
                else
                {
                    // The table gets one row per entry of cells and as many columns as the first
                    // row; every row read from one rectangular range has the same count.
                    Word.Table table = document.Tables.Add(wordRange, cells.Count, cells[0].Count, ref missing, ref missing);
                    for (int i = 0; i < cells.Count; i++)
                    {
                        for (int j = 0; j < cells[i].Count; j++)
                        {
                            // Word's table cells are numbered from 1, hence the plus one.
                            table.Cell(i + 1, j + 1).Range.Text = cells[i][j];
                        }
                    }
                }
                // The document is saved here because closeWord closes it without saving.
                document.Save();
                closeWord(word, document);

                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (excelPid != 0)
                {
                    killProcess(excelPid);
                }
                if (wordPid != 0)
                {
                    killProcess(wordPid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }
            // This runs after both the success path and the catch, so the temporary chart picture
            // is removed either way.
            if (File.Exists(chartImage))
            {
                File.Delete(chartImage);
            }

            return methodResult;
        }

        /// <summary>
        /// Saves a picture of the range Parameters[2] on the sheet Parameters[1] of the workbook
        /// Parameters[0] as the image file Parameters[3] (its extension gives the format: png,
        /// jpg, gif or bmp). Parameters[4] allows the file to be overwritten; Parameters[5] "true"
        /// takes the range as printed instead of as shown on screen.
        /// </summary>
        public MethodResult excelToImage(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string workbookPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string sheetName = utils.parseFormula(currentTaskMethod.Parameters[1]);
            string range = currentTaskMethod.Parameters[2];
            string target = utils.parseFormula(currentTaskMethod.Parameters[3]);
            bool overwrite = currentTaskMethod.Parameters[4].ToLower() == "true";
            // Only "true" in any case selects the printed appearance; any other value copies the
            // range as shown on screen.
            bool asPrinted = currentTaskMethod.Parameters[5].ToLower() == "true";
            int pid = 0;
            try
            {
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }
                Excel.Application excel = new Excel.Application();
                excel.DisplayAlerts = false;
                excel.Visible = true;
                excel.WindowState = Excel.XlWindowState.xlMinimized;
                GetWindowThreadProcessId(new IntPtr(excel.Hwnd), out pid);
                Excel.Workbook workbook = excel.Workbooks.Open(workbookPath, null, true);
                Excel.Worksheet worksheet = workbook.Worksheets[sheetName];
                worksheet.Activate();
                // The range text is used literally, for example "B2:H30"; an invalid address
                // throws and the catch kills Excel.
                Excel.Range excelRange = worksheet.Range[range];

                // The picture of the range is pasted into a temporary chart of the same size,
                // which Excel can export as an image file; the chart is deleted again and the
                // workbook closed unsaved.
                excelRange.CopyPicture(asPrinted ? Excel.XlPictureAppearance.xlPrinter : Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlBitmap);
                Excel.ChartObjects chartObjects = (Excel.ChartObjects)worksheet.ChartObjects();
                // The chart is placed at the range's position and size, so the exported image has
                // the range's dimensions.
                Excel.ChartObject chartObject = chartObjects.Add((double)excelRange.Left, (double)excelRange.Top, (double)excelRange.Width, (double)excelRange.Height);
                chartObject.Activate();
                chartObject.Chart.Paste();
                // Overwriting was settled above, so an existing target is only deleted here when
                // overwriting is allowed.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                createTargetFolder(target);
                // The filter name is the upper-case extension, for example "report.png" gives
                // "PNG".
                chartObject.Chart.Export(target, Path.GetExtension(target).TrimStart('.').ToUpper());
                // The helper chart is removed again, although the workbook is closed unsaved
                // anyway.
                chartObject.Delete();

                workbook.Close(false);
                excel.Quit();
                if (pid != 0) { killProcess(pid); }
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Saves the Word document Parameters[0] as the PDF file Parameters[1]; Parameters[2]
        /// allows it to be overwritten.
        /// </summary>
        public MethodResult wordToPDFTransfer(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string documentPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            string target = utils.parseFormula(currentTaskMethod.Parameters[1]);
            bool overwrite = currentTaskMethod.Parameters[2].ToLower() == "true";
            int pid = 0;
            try
            {
                if (File.Exists(target) && !overwrite)
                {
                    throw new Exception("Target file already exists.");
                }
                Word.Application word = new Word.Application();
                // The new Word process is identified as in excelToWordTransfer, by taking the
                // newest WinWord process.
                pid = getNewestProcessId("WinWord");
                Word.Document document = openWordDocument(word, documentPath);
                createTargetFolder(target);
                document.ExportAsFixedFormat(target, Word.WdExportFormat.wdExportFormatPDF);
                // The document is only exported, so closeWord closes it without saving.
                closeWord(word, document);
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Opens the Word document Parameters[0] in the program the system links to its type.
        /// </summary>
        public MethodResult openWord(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string source = utils.parseFormula(currentTaskMethod.Parameters[0]);
            try
            {
                // Process.Start with a document path lets the shell open it in the associated
                // program. No process id is kept, and the step ends once the program is launched.
                Process.Start(source);
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Updates the fields of the Word document Parameters[0], which refreshes its links to
        /// other files, and saves it.
        /// </summary>
        public MethodResult refreshWord(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string documentPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            int pid = 0;
            try
            {
                if (utils.isFileinUse(documentPath))
                {
                    throw new Exception("File currently open.");
                }
                Word.Application word = new Word.Application();
                pid = getNewestProcessId("WinWord");
                Word.Document document = openWordDocument(word, documentPath);
                // Updating the fields refreshes their results, including those linked to other
                // files, before the document is saved.
                document.Fields.Update();
                document.Save();
                closeWord(word, document);
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Replaces every occurrence of the text Parameters[1] in the Word document Parameters[0]
        /// with Parameters[2] (a formula is worked out first) and saves the document.
        /// </summary>
        public MethodResult wordReplace(Method currentTaskMethod)
        {
            MethodResult methodResult = new MethodResult();
            string documentPath = utils.parseFormula(currentTaskMethod.Parameters[0]);
            // The search text is used literally, without parseFormula, and is matched
            // case-sensitively by findWordText.
            string findText = currentTaskMethod.Parameters[1];
            string replaceText = utils.parseFormula(currentTaskMethod.Parameters[2]);
            int pid = 0;
            try
            {
                if (findText == "")
                {
                    throw new Exception("No text to replace given.");
                }
                if (utils.isFileinUse(documentPath))
                {
                    throw new Exception("File currently open.");
                }
                Word.Application word = new Word.Application();
                pid = getNewestProcessId("WinWord");
                Word.Document document = openWordDocument(word, documentPath);
                // The return value is ignored, so a document without the text is saved unchanged
                // and the step still succeeds.
                findWordText(document.Content.Find, findText, replaceText, Word.WdReplace.wdReplaceAll);
                document.Save();
                closeWord(word, document);
                methodResult.Status = "Active";
                methodResult.ErrorCode = "0";
                methodResult.ErrorMessage = "-";
            }
            catch (Exception ex)
            {
                if (pid != 0)
                {
                    killProcess(pid);
                }
                methodResult.Status = "Error";
                methodResult.ErrorCode = "1";
                methodResult.ErrorMessage = ex.Message;
            }

            return methodResult;
        }

        /// <summary>
        /// Word gives no window handle for the process id, so, as in runWordMacro, the newest
        /// process of that name is taken to be the one just started; 0 when there is none.
        /// </summary>
        private static int getNewestProcessId(string processName)
        {
            int processId = 0;
            // Start times are compared as OLE automation dates. Starting from 0 means the first
            // process found always becomes the newest so far.
            double newestStartTime = 0;
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (process.StartTime.ToOADate() > newestStartTime)
                {
                    processId = process.Id;
                    newestStartTime = process.StartTime.ToOADate();
                }
            }
            return processId;
        }

        private static Word.Document openWordDocument(Word.Application word, string documentPath)
        {
            if (!File.Exists(documentPath))
            {
                // The explicit check gives an error message naming the path before Word is asked
                // to open it.
                throw new FileNotFoundException("File not found: " + documentPath);
            }
            Object filenameObj = documentPath;
            Object confirmConversions = false;
            // The document is opened writable, so the callers that save can do so. The twelfth
            // argument passed to Open is Visible, set to false.
            Object readOnly = false;
            Object addToRecentFiles = false;
            Object missing = Type.Missing;
            Object visible = false;
            Word.Document document = word.Documents.Open(ref filenameObj, ref confirmConversions, ref readOnly, ref addToRecentFiles,
                ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref visible,
                ref missing, ref missing, ref missing, ref missing);
            // The Word window is kept hidden for the unattended run.
            word.Visible = false;
            return document;
        }

        private static void closeWord(Word.Application word, Word.Document document)
        {
            // The same wdDoNotSaveChanges option is passed to the document close and to Quit, so
            // nothing is saved here; callers that change the document save it before calling this.
            Object saveChanges = Word.WdSaveOptions.wdDoNotSaveChanges;
            Object missing = Type.Missing;
            document.Close(ref saveChanges, ref missing, ref missing);
            word.Quit(ref saveChanges, ref missing, ref missing);
        }

        /// <summary>
        /// Find.Execute with the text to find, case-sensitive, and the replacement; the other
        /// options are Word's defaults. Without replacing, a hit narrows the searched range to the
        /// found text.
        /// </summary>
        private static bool findWordText(Word.Find find, string findText, string replaceText, Word.WdReplace replace)
        {
            Object findTextObj = findText;
            // The search is case-sensitive and uses plain text, so wildcards and the other
            // matching options are off.
            Object matchCase = true;
            Object matchWholeWord = false;
            Object matchWildcards = false;
            Object matchSoundsLike = false;
            Object matchAllWordForms = false;
            Object forward = true;
            // wdFindStop ends the search at the end of the range instead of wrapping round to its
            // start.
            Object wrap = Word.WdFindWrap.wdFindStop;
            Object format = false;
            Object replaceWith = replaceText;
            // wdReplaceNone only finds and moves the range to the hit, while wdReplaceAll replaces
            // every match in the range.
            Object replaceObj = replace;
            Object missing = Type.Missing;
            // Execute returns true when the text was found, which excelToWordTransfer uses to
            // report a missing placeholder.
            return find.Execute(ref findTextObj, ref matchCase, ref matchWholeWord, ref matchWildcards, ref matchSoundsLike,
                ref matchAllWordForms, ref forward, ref wrap, ref format, ref replaceWith, ref replaceObj,
                ref missing, ref missing, ref missing, ref missing);
        }

        #endregion
    }
}
