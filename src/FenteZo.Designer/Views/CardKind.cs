/*
 * Declares CardKind, an internal enum of four card kinds: Verb, Optional, Entity and Literal.
 */
using System.Collections.Specialized; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using FenteZo.Core.Services;
namespace FenteZo.Designer.Views;
enum CardKind { Verb, Optional, Entity, Literal }
